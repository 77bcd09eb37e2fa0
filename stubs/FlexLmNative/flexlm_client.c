/* Stand-in for the FlexNet Publisher licence client: no licence server is reachable, so every request is refused. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#ifndef CLIENT_VERSION
#define CLIENT_VERSION "11.17.0"
#endif

typedef int (*flc_callback)(void *job, const char *feature, int pass, int total_attempts, int interval, void *vendor_data);

typedef struct flc_job {
    char path[4096];          /* licence path searched, entries separated by ':' */
    char errbuf[8192];
    flc_callback on_attempt, on_done;
    void *vendor_data;
} flc_job;

static char cached_env[4096];
static int env_cached;

static void read_env(char *out, size_t len)
{
    const char *names[] = { "THEOREM_LICENSE_FILE", "LM_LICENSE_FILE" };
    out[0] = 0;
    for (int i = 0; i < 2; i++) {
        const char *v = getenv(names[i]);
        if (v && *v) {
            if (*out) strncat(out, ":", len - strlen(out) - 1);
            strncat(out, v, len - strlen(out) - 1);
        }
    }
}

/* Appends the entries of src that dst does not hold yet. */
static void add_entries(char *dst, size_t len, const char *src)
{
    char copy[4096], *save = NULL;
    snprintf(copy, sizeof copy, "%s", src);
    for (char *p = copy; *p; p++) if (*p == ';') *p = ':';
    for (char *e = strtok_r(copy, ":", &save); e; e = strtok_r(NULL, ":", &save)) {
        char have[4096], *s2 = NULL, *h;
        snprintf(have, sizeof have, "%s", dst);
        for (h = strtok_r(have, ":", &s2); h && strcmp(h, e); h = strtok_r(NULL, ":", &s2)) ;
        if (h) continue;
        if (*dst) strncat(dst, ":", len - strlen(dst) - 1);
        strncat(dst, e, len - strlen(dst) - 1);
    }
}

int flc_new_job(const char *license, int ignore_env, int use_cache, flc_job **job)
{
    flc_job *j = calloc(1, sizeof(flc_job));
    if (!j) return -40;
    add_entries(j->path, sizeof j->path, license ? license : "");
    if (!ignore_env) {
        if (!use_cache || !env_cached) { read_env(cached_env, sizeof cached_env); env_cached = 1; }
        add_entries(j->path, sizeof j->path, cached_env);
    }
    *job = j;
    return 0;
}

void flc_free_job(flc_job *job) { free(job); }
void flc_free(void *block) { free(block); }

void flc_set_callbacks(flc_job *job, flc_callback on_attempt, flc_callback on_done, void *vendor_data)
{
    job->on_attempt = on_attempt;
    job->on_done = on_done;   /* called when a lost server comes back; no server ever answers here */
    job->vendor_data = vendor_data;
}

static const char *describe(int err)
{
    switch (err) {
    case -1:  return "Cannot find license file.\n The license files (or license server system network addresses) attempted are\n listed below.";
    case -5:  return "No such feature exists.";
    case -8:  return "Invalid (inconsistent) license key or signature.\n The license key/signature and data for the feature do not match.";
    case -15: return "Cannot connect to license server system.\n The license server manager (lmgrd) has not been started yet,\n the wrong port@host or license file is being used, or the\n port or hostname in the license file has been changed.";
    case -97: return "Composite hostid not initialized.\n The vendor has not set up a composite host id on this machine.";
    default:  return "Licensing error.";
    }
}

static int fail(flc_job *job, int err, int minor, const char *feature)
{
    int n = snprintf(job->errbuf, sizeof job->errbuf, "%s\n", describe(err));
    if (feature && n < (int)sizeof job->errbuf)
        n += snprintf(job->errbuf + n, sizeof job->errbuf - n, "Feature:       %s\n", feature);
    if (n < (int)sizeof job->errbuf)
        snprintf(job->errbuf + n, sizeof job->errbuf - n, "License path:  %s\nFlexNet Licensing error:%d,%d", *job->path ? job->path : "(none)", err, minor);
    return err;
}

/* Reads a licence file; returns 1 when it names the feature, 0 when not, -1 when it can't be read. */
static int file_names_feature(const char *file, const char *feature)
{
    FILE *f = fopen(file, "r");
    char line[1024], kw[64], name[256];
    int found = 0;
    if (!f) return -1;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%63s %255s", kw, name) == 2 && (!strcasecmp(kw, "FEATURE") || !strcasecmp(kw, "INCREMENT"))
            && feature && !strcmp(name, feature))
            found = 1;
    fclose(f);
    return found;
}

/* Walks the licence path as a checkout does; the best reason for the refusal wins. */
static int search(flc_job *job, const char *feature)
{
    char path[4096], *save = NULL;
    int err = -1, servers = 0, pass = 0;
    snprintf(path, sizeof path, "%s", job->path);
    for (char *e = strtok_r(path, ":", &save); e; e = strtok_r(NULL, ":", &save))
        if (strchr(e, '@')) servers++;
    snprintf(path, sizeof path, "%s", job->path);
    for (char *e = strtok_r(path, ":", &save); e; e = strtok_r(NULL, ":", &save)) {
        if (strchr(e, '@')) {
            /* port@host: no licence server answers; each attempt is reported to the caller */
            if (job->on_attempt) job->on_attempt(job, feature, ++pass, servers, 0, job->vendor_data);
            if (err != -8) err = -15;
        } else {
            int r = file_names_feature(e, feature);
            if (r == 1) err = -8;             /* no vendor keys here: no signature verifies */
            else if (r == 0 && err == -1) err = -5;
        }
    }
    return fail(job, err, err == -15 ? 10 : 0, feature);
}

int flc_checkout(flc_job *job, const char *feature, const char *version, int count)
{
    (void)version; (void)count;
    return search(job, feature);
}

int flc_checkin(flc_job *job, const char *feature)
{
    /* nothing is ever checked out by this client */
    return fail(job, -5, 0, feature);
}

int flc_feature_count(flc_job *job, const char *feature, const char *version, int *count, char **expiry)
{
    (void)version;
    *count = 0;
    *expiry = NULL;
    return search(job, feature);
}

/* NULL-terminated list of the features named in the licence files on the path; free with flc_free_list. */
char **flc_feature_list(flc_job *job)
{
    char path[4096], *save = NULL, line[1024], kw[64], name[256];
    char **list = calloc(1, sizeof(char *));
    int n = 0;
    snprintf(path, sizeof path, "%s", job->path);
    for (char *e = strtok_r(path, ":", &save); e && list; e = strtok_r(NULL, ":", &save)) {
        FILE *f = strchr(e, '@') ? NULL : fopen(e, "r");
        while (f && fgets(line, sizeof line, f))
            if (sscanf(line, "%63s %255s", kw, name) == 2 && (!strcasecmp(kw, "FEATURE") || !strcasecmp(kw, "INCREMENT"))) {
                char **grown = realloc(list, (n + 2) * sizeof(char *));
                if (!grown) break;
                list = grown;
                list[n++] = strdup(name);
                list[n] = NULL;
            }
        if (f) fclose(f);
    }
    return list;
}

void flc_free_list(char **list)
{
    for (char **p = list; p && *p; p++) free(*p);
    free(list);
}

const char *flc_errstring(flc_job *job) { return job->errbuf; }
const char *flc_client_version(void) { return CLIENT_VERSION; }

int flc_server_version(flc_job *job, char **version)
{
    *version = NULL;
    return search(job, NULL) == -15 ? -15 : fail(job, -1, 0, NULL);
}

int flc_composite_hostid(flc_job *job, char **hostid)
{
    *hostid = NULL;
    return fail(job, -97, 0, NULL);
}
