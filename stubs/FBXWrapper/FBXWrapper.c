/* Stand-in for the native FBX SDK wrapper (FBXWrapper): no FBX SDK here; it keeps what it is handed and Export writes it as text into the output file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdarg.h>

typedef struct { float PosX, PosY, PosZ, RotX, RotY, RotZ, ScaleX, ScaleY, ScaleZ; } AnimationStruct;
typedef struct {
    float EmissiveR, EmissiveG, EmissiveB, AmbientR, AmbientG, AmbientB, DiffuseR, DiffuseG, DiffuseB, SpecularR, SpecularG, SpecularB, Shininess;
    const char *AmbientFileName, *DiffuseFileName, *EmissiveFileName;
    float Transparency;
    const char *MaterialName, *ShaderName;
} MaterialStruct;
typedef struct { int *indices; int iCount; } SubMeshStruct;

/* The scene is kept as the text it will be written as. */
static char *scene;
static size_t length, capacity;
static int nodes, meshes, cameras, lights, animations;

static void put(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int n = vsnprintf(NULL, 0, format, args);
    va_end(args);
    if (length + n + 1 > capacity) {
        capacity = (length + n + 1) * 2;
        scene = realloc(scene, capacity);
    }
    va_start(args, format);
    vsnprintf(scene + length, n + 1, format, args);
    va_end(args);
    length += n;
}

static const char *str(const char *s) { return s ? s : ""; }

int ClearMemory(void)
{
    free(scene);
    scene = NULL;
    length = capacity = 0;
    nodes = meshes = cameras = lights = animations = 0;
    return 1;
}

int SetRoot(void)
{
    ClearMemory();
    put("Root: \"RootNode\"\n");
    return 1;
}

int AddNode(const char *name, float px, float py, float pz, float rx, float ry, float rz, float sx, float sy, float sz, const char *parent)
{
    if (!scene) return 0;
    nodes++;
    put("Node: \"%s\" parent \"%s\" T(%g, %g, %g) R(%g, %g, %g) S(%g, %g, %g)\n", str(name), str(parent), px, py, pz, rx, ry, rz, sx, sy, sz);
    return 1;
}

int AddNodeAnimation(const AnimationStruct *frames, int frameCount, const char *parent, int layer)
{
    if (!scene) return 0;
    animations++;
    put("Animation: node \"%s\" layer %d frames %d\n", str(parent), layer, frameCount);
    for (int i = 0; i < frameCount; i++)
        put("  Key %d: T(%g, %g, %g) R(%g, %g, %g) S(%g, %g, %g)\n", i, frames[i].PosX, frames[i].PosY, frames[i].PosZ,
            frames[i].RotX, frames[i].RotY, frames[i].RotZ, frames[i].ScaleX, frames[i].ScaleY, frames[i].ScaleZ);
    return 1;
}

static int mesh(const char *name, const char *unique, const float *v, int vCount, const float *n, int nCount, const float *uv, int uvCount,
                const SubMeshStruct *subs, int subCount, const MaterialStruct *mats, const char *parent)
{
    if (!scene) return 0;
    meshes++;
    put("Mesh: \"%s\" id \"%s\" parent \"%s\" vertices %d normals %d uvs %d submeshes %d\n", str(name), str(unique), str(parent), vCount / 3, nCount / 3, uvCount / 2, subCount);
    for (int i = 0; i + 2 < vCount; i += 3) put("  v %g %g %g\n", v[i], v[i + 1], v[i + 2]);
    for (int i = 0; i + 2 < nCount; i += 3) put("  n %g %g %g\n", n[i], n[i + 1], n[i + 2]);
    for (int i = 0; i + 1 < uvCount; i += 2) put("  uv %g %g\n", uv[i], uv[i + 1]);
    for (int s = 0; s < subCount; s++) {
        put("  SubMesh %d: triangles %d material \"%s\" shader \"%s\" diffuse(%g, %g, %g) transparency %g\n", s, subs[s].iCount / 3,
            str(mats[s].MaterialName), str(mats[s].ShaderName), mats[s].DiffuseR, mats[s].DiffuseG, mats[s].DiffuseB, mats[s].Transparency);
        for (int i = 0; i + 2 < subs[s].iCount; i += 3) put("    f %d %d %d\n", subs[s].indices[i], subs[s].indices[i + 1], subs[s].indices[i + 2]);
    }
    return 1;
}

int AddMesh(const char *name, const char *unique, const float *v, int vCount, const float *n, int nCount,
            const SubMeshStruct *subs, int subCount, const MaterialStruct *mats, const char *parent)
{
    return mesh(name, unique, v, vCount, n, nCount, NULL, 0, subs, subCount, mats, parent);
}

int AddTexturedMesh(const char *name, const char *unique, const float *v, int vCount, const float *n, int nCount, const float *uv, int uvCount,
                    const char *ambient, const char *diffuse, const char *emissive, const SubMeshStruct *subs, int subCount, const MaterialStruct *mats, const char *parent)
{
    if (!mesh(name, unique, v, vCount, n, nCount, uv, uvCount, subs, subCount, mats, parent)) return 0;
    put("  Textures: ambient \"%s\" diffuse \"%s\" emissive \"%s\"\n", str(ambient), str(diffuse), str(emissive));
    return 1;
}

int AddCamera(float px, float py, float pz, float rx, float ry, float rz, float nearPlane, float farPlane)
{
    if (!scene) return 0;
    cameras++;
    put("Camera: T(%g, %g, %g) R(%g, %g, %g) near %g far %g\n", px, py, pz, rx, ry, rz, nearPlane, farPlane);
    return 1;
}

int AddLight(float px, float py, float pz, float rx, float ry, float rz, float r, float g, float b, float intensity, int type, const char *name)
{
    if (!scene) return 0;
    lights++;
    put("Light: \"%s\" type %d T(%g, %g, %g) R(%g, %g, %g) colour(%g, %g, %g) intensity %g\n", str(name), type, px, py, pz, rx, ry, rz, r, g, b, intensity);
    return 1;
}

int Export(const char *fileName, int animationCount, float units, int unrealExport)
{
    if (!scene || !fileName) return 0;
    FILE *f = fopen(fileName, "w");
    if (!f) return 0;
    fprintf(f, "; FBX stand-in: the scene handed to the FBX SDK wrapper, as text\n");
    fprintf(f, "Units: %g\nAnimationLayers: %d\nUnrealExport: %d\n", units, animationCount, unrealExport);
    fwrite(scene, 1, length, f);
    fprintf(f, "Totals: nodes %d meshes %d cameras %d lights %d animations %d\n", nodes, meshes, cameras, lights, animations);
    return fclose(f) == 0;
}
