/*
 * Drives the converter's static Program class through reflection. Parse clears the path fields a
 * previous run may leave set and feeds a command line to ReadCommandLineArgs, then
 * ConvertGcoToDrBinary, GetDrFileStats or MakeUngroupExp act on that parsed state. The written
 * .bin is read back with both DrBinaryReader classes, from ManagedZalnoMex and from VelteMex.
 * Because all of this state lives in static fields, every conversion must be preceded by a Parse
 * call. xUnit runs the tests of one class one at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ManagedZalnoMex;
using Xunit;

// The converter's own steps after its licence check, driven as Main drives them.
public class ConverterTests
{
    /// <summary>
    /// Every member reached through these flags is static, so Invoke and GetValue below take null
    /// as their target.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// GetType returns null for an unknown name; the first Call or Field on it would then throw
    /// rather than this initializer.
    /// </summary>
    static readonly Type Program = typeof(DrBinaryReader).Assembly.GetType("ManagedZalnoMex.Program");
    static readonly Type VelteProgram = typeof(VelteMex.DrBinaryReader).Assembly.GetType("VelteMex.Program");

    /// <summary>
    /// The counts the tests expect follow from the two details: faces 2+1=3 and vertices 4+3=7.
    /// NULL holds sub1, an instance of asm, which places box (p1, transformed and moved 10 on x)
    /// and tri (p2, moved 5 on y, scale 2).
    /// </summary>
    const string Model = @"<psobject_obj units='1'>
<obj_counts pdn_instance_count='3' pdn_object_count='4' obj_material_count='1'><obj_block_count details='2'>
<obj_detail_count name='box' objects='1' vertices='4' faces='2'/><obj_detail_count name='tri' objects='1' vertices='3' faces='1'/>
</obj_block_count></obj_counts>
<pdn_object name='NULL'><children><child id='sub1'/></children></pdn_object>
<pdn_object name='asm'><children><child id='p1'/><child id='p2'/></children></pdn_object>
<pdn_object name='box'/><pdn_object name='tri'/>
<pdn_instance name='sub1' child='asm'/>
<pdn_instance name='p1' child='box' transform='0,1,0,-1,0,0,0,0,1' position='10,0,0'/>
<pdn_instance name='p2' child='tri' position='0,5,0' scale='2'/>
<obj_block><obj_detail name='box'>o boxface
v 0 0 0
v 1 0 0
v 1 1 0
v 0 1 0
vt 0 0
vt 1 0
vt 1 1
vt 0 1
usemtl red
f 1 2 3
f 1 3 4
</obj_detail><obj_detail name='tri'>o tri1
v 0 0 0
v 1 0 0
v 0 1 0
f 1 2 3
</obj_detail><obj_material>newmtl red
Kd 1 0 0
map_Kd tex.png
</obj_material></obj_block></psobject_obj>";

    /// <summary>
    /// Arguments reach Invoke as one object array, so a method taking a single string[] needs it
    /// wrapped, as Parse does, or the strings are spread as separate arguments.
    /// </summary>
    static object Call(Type t, string name, params object[] args) => t.GetMethod(name, All).Invoke(null, args);
    static object Field(string name) => Program.GetField(name, All).GetValue(null);

    /// <summary>
    /// Each test gets its own GUID-named folder under the temp path, so its input and output files
    /// never meet another test's; nothing deletes these folders.
    /// </summary>
    static string Dir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zalnomex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Parses as a fresh process would: the fields a run may leave set are put back first.
    static void Parse(params string[] args)
    {
        // Nulls here and an empty PMI path are the values ParsesOptions expects when an option
        // leaves these fields alone, for example count_only leaving m_binFilePath null.
        foreach (var f in new[] { "m_binFilePath", "m_objFilePath" }) Program.GetField(f, All).SetValue(null, null);
        Program.GetField("m_pmiXmlFilePath", All).SetValue(null, "");
        // The wrapping keeps the whole string array as the single argument of ReadCommandLineArgs.
        Call(Program, "ReadCommandLineArgs", new object[] { args });
    }

    static bool Convert(string xml, string bin, params string[] options)
    {
        // The input XML and output .bin come first, then the options in the order given.
        Parse(new[] { xml, bin }.Concat(options).ToArray());
        // Fresh, empty collections each time; the ungroup test shows the same pair being filled
        // here and then handed on to MakeUngroupExp.
        return (bool)Call(Program, "ConvertGcoToDrBinary", new Dictionary<string, string>(), new NameValueCollection());
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public void ConvertsAndReadsBackWithBothReaders(int version)
    {
        string dir = Dir(), xml = Path.Combine(dir, "model.xml"), bin = Path.Combine(dir, "model.bin");
        string leaf = Path.Combine(dir, "leaf.txt"), sub = Path.Combine(dir, "sub.txt"), vleaf = Path.Combine(dir, "vleaf.txt"), vsub = Path.Combine(dir, "vsub.txt");
        File.WriteAllText(xml, Model);
        File.WriteAllText(Path.Combine(dir, "tex.png"), "PNG");

        // Requested version 1 or 3, with leaf and sub-assembly lists asked for as well.
        Assert.True(Convert(xml, bin, "max_version", version.ToString(), "leafnode_file", leaf, "subassynode_file", sub));
        // The file's first byte is the version it was written at.
        Assert.Equal(version, File.ReadAllBytes(bin)[0]);
        // Leaf paths are instance names joined by ':' from the top instance down, with the NULL
        // root left out; the sub-assembly list holds sub1 alone.
        Call(Program, "GetDrFileStats", bin, leaf, sub);
        Assert.Equal(new[] { "sub1:p1", "sub1:p2" }, File.ReadAllLines(leaf));
        Assert.Equal(new[] { "sub1" }, File.ReadAllLines(sub));

        int t = 0, ti = 0, v = 0, vi = 0;
        using (var reader = new DrBinaryReader(bin))
        {
            reader.GetCounts(ref t, ref ti, ref v, ref vi);
            Assert.Equal(new[] { 3, 3, 7, 7 }, new[] { t, ti, v, vi });
            // The root object is keyed by the input file's base name, here model from model.xml,
            // as ref from ref.xml in the ungroup test.
            Assert.Equal(new[] { "model", "asm", "box", "tri" }, reader.Assy.Objects.Keys);
            Assert.Equal("boxface", reader.Details.GetModel("box").Objects[0].Name);
            // The texture map is kept only at version 3; at version 1 MapFiles is null and the ?.
            // yields null.
            Assert.Equal(version == 3 ? "tex.png" : null, reader.Details._materialDefs["red"].MapFiles?["Texture"]);

            using (var form = new BinInspector(reader))
            {
                form.Show();
                var text = form.Controls[0].Controls.OfType<RichTextBox>().Single().Text;
                Assert.Contains("Instances: 3", text);
                // The y bound 7 is tri's top vertex (0,1,0) scaled by 2 and moved up 5; z stays 0
                // since every vertex lies in z=0.
                Assert.Contains("max: 10\t7\t0", text);
                // Following the first child four times reaches a node with two children, matching
                // asm's p1 and p2.
                Assert.Equal(2, form.Controls[0].Controls.OfType<TreeView>().Single().Nodes[0].Nodes[0].Nodes[0].Nodes[0].Nodes.Count);
            }
        }

        using (var reader = new VelteMex.DrBinaryReader(bin))
        {
            // The counts are passed by ref, so they are zeroed before the second reader fills
            // them.
            t = ti = v = vi = 0;
            reader.GetCounts(ref t, ref ti, ref v, ref vi);
            Assert.Equal(new[] { 3, 3, 7, 7 }, new[] { t, ti, v, vi });
            // This reader gives bare leaf instance names, not the ':'-joined paths of the other
            // one.
            Assert.Equal(new[] { "p1", "p2" }, reader.GetLeafNodes());
            Assert.Equal(new[] { "sub1" }, reader.GetSubAssyNodes());
        }
        // The VelteMex program's stats must produce files identical, line for line, to the
        // ManagedZalnoMex ones.
        Call(VelteProgram, "GetDrFileStats", bin, vleaf, vsub);
        Assert.Equal(File.ReadAllLines(leaf), File.ReadAllLines(vleaf));
        Assert.Equal(File.ReadAllLines(sub), File.ReadAllLines(vsub));
    }

    // make_ungroup_exp, all in one folder: the referenced XML is converted on its own and zipped with ungroup.xml into Ungroup.exp.
    [Fact]
    public void UngroupExpHoldsEachReferencedFileConverted()
    {
        string dir = Dir(), xml = Path.Combine(dir, "main.xml"), bin = Path.Combine(dir, "main.bin"), refBin = Path.Combine(dir, "ref.bin");
        File.WriteAllText(Path.Combine(dir, "ref.xml"), Model);
        // main.xml's one part lists ref.xml of the same folder as a GCO document, which the
        // conversion converts on its own.
        File.WriteAllText(xml, "<psobject_obj units='1'><obj_counts pdn_instance_count='1' pdn_object_count='2'><obj_block_count details='0'/></obj_counts>"
            + "<pdn_object name='NULL'><children><child id='r1'/></children></pdn_object><pdn_object name='part'><documents><doc>\n"
            + $"<path>{dir}</path>\n<name>ref.xml</name>\n<type>GCO</type>\n</doc></documents></pdn_object><pdn_instance name='r1' child='part'/></psobject_obj>");
        Parse(xml, bin, "make_ungroup_exp");
        var refs = new Dictionary<string, string>();
        var instances = new NameValueCollection();
        Assert.True((bool)Call(Program, "ConvertGcoToDrBinary", refs, instances));
        Call(Program, "MakeUngroupExp", refs, instances);

        using (var zip = new ZipArchive(File.OpenRead(Path.Combine(dir, "Ungroup.exp"))))
        {
            // The archive holds exactly two entries, ungroup.xml first, then the referenced file's
            // .bin.
            Assert.Equal(new[] { "ungroup.xml", "ref.bin" }, zip.Entries.Select(e => e.FullName));
            Assert.Contains("r1", new StreamReader(zip.Entries[0].Open()).ReadToEnd());
            // The entry is copied to disk because DrBinaryReader is opened from a path here.
            using (var file = File.Create(refBin)) zip.Entries[1].Open().CopyTo(file);
        }
        using (var reader = new DrBinaryReader(refBin))
            Assert.Equal(new[] { "ref", "asm", "box", "tri" }, reader.Assy.Objects.Keys);
        // After converting the referenced file, the output path field is back on main.bin.
        Assert.Equal(bin, Field("m_binFilePath"));
    }

    [Fact]
    public void MalformedFilesAreRefused()
    {
        string dir = Dir(), xml = Path.Combine(dir, "bad.xml"), bin = Path.Combine(dir, "bad.bin");
        // Half the text cuts the model inside its elements, so the conversion reports false
        // instead of throwing.
        File.WriteAllText(xml, Model.Substring(0, Model.Length / 2));
        Assert.False(Convert(xml, bin));
        // A refused input file is left in place.
        Assert.True(File.Exists(xml));

        // Version 1: no root name, units 0, no instances, one object claiming 1000 children the file lacks.
        using (var w = new BinaryWriter(File.Create(bin)))
        {
            w.Write((byte)1);
            // BinaryWriter writes each int as four little-endian bytes right after the version
            // byte.
            foreach (var n in new[] { 0, 0, 0, 1, 0, 1000 }) w.Write(n);
        }
        // The reader rejects the file with InvalidDataException instead of reading past its end.
        Assert.Throws<InvalidDataException>(() => new DrBinaryReader(bin));
    }

    [Fact]
    public void XmlHelpersFindPathsAndRenameTheRootPart()
    {
        string dir = Dir(), xml = Path.Combine(dir, "m.xml"), leaf = Path.Combine(dir, "l.txt");
        File.WriteAllText(xml, Model);
        var read = new LeafNodeRead(xml);
        // LeafNodeRead works on the XML itself and yields the same paths GetDrFileStats writes
        // from the converted .bin.
        read.WriteListOfPathsToFile(leaf, read.ExtractLeafNodePaths(null));
        Assert.Equal(new[] { "sub1:p1", "sub1:p2" }, File.ReadAllLines(leaf));
        // In Model the NULL object's child is sub1, an instance of asm, so it is not a part with
        // root.
        Assert.False(new EditIntermediateXml(xml).IsPartWithRoot());

        // Here NULL's only child is instance root, whose object root has its own detail count
        // entry: the shape IsPartWithRoot accepts.
        File.WriteAllText(xml, "<psobject_obj><obj_counts pdn_instance_count='1' pdn_object_count='2'><obj_block_count details='1'><obj_detail_count name='root'/>"
            + "</obj_block_count></obj_counts><pdn_object name='NULL'><children><child id='root'/></children></pdn_object><pdn_instance name='root' child='root'/></psobject_obj>");
        var edit = new EditIntermediateXml(xml);
        Assert.True(edit.IsPartWithRoot());
        edit.RenamePartWithRoot("bracket");
        var text = File.ReadAllText(xml);
        // The file is saved again with double quotes and self-closing tags, so the text checks
        // rely on that form and on child coming before name.
        Assert.Contains("<child id=\"bracket\" />", text);
        // Only the instance name changes; child still points at the object root.
        Assert.Contains("<pdn_instance child=\"root\" name=\"bracket\" />", text);
    }

    // The last mesh line without a newline, counts asked twice, a material saved with its default alpha.
    [Fact]
    public void RoundTripKeepsLastMeshLineCountsAndMaterialDefaults()
    {
        string dir = Dir(), xml = Path.Combine(dir, "m.xml"), bin = Path.Combine(dir, "m.bin");
        // Only tri's detail ends in "f 1 2 3" followed by a newline, so just its last face line
        // loses the newline; the face total of 3 shows it was still read.
        File.WriteAllText(xml, Model.Replace("f 1 2 3\n</obj_detail>", "f 1 2 3</obj_detail>"));
        Assert.True(Convert(xml, bin));
        int t = 0, ti = 0, v = 0, vi = 0;
        using (var reader = new DrBinaryReader(bin))
        {
            reader.GetCounts(ref t, ref ti, ref v, ref vi);
            // A second call gives the same totals, so counts are not added on each call.
            reader.GetCounts(ref t, ref ti, ref v, ref vi);
            Assert.Equal(new[] { 3, 3, 7, 7 }, new[] { t, ti, v, vi });
            // Model's material gives Kd and map_Kd but no alpha, and the saved value is 1.
            Assert.Equal(1f, reader.Details._materialDefs["red"].Alpha);
        }
    }

    // A model read from a .bin and saved again at version 3 keeps its vertices, UVs and faces.
    [Fact]
    public void ModelReadBackAndSavedAtVersion3KeepsItsGeometry()
    {
        string dir = Dir(), xml = Path.Combine(dir, "m.xml"), bin = Path.Combine(dir, "m.bin");
        File.WriteAllText(xml, Model);
        Assert.True(Convert(xml, bin));
        var saved = new MemoryStream();
        using (var reader = new DrBinaryReader(bin))
        {
            // Saves the details held by the reader into memory at version 3.
            reader.Details.BinarySave(new BinaryWriter(saved), 3, true);
            // Rewinds so the new reader starts at the first byte written.
            saved.Position = 0;
            var box = reader.Details.GetModel("box").Objects[0];
            // ValneLia.ObjectDetailManager reads the stream back, told it is version 3.
            var again = new ValneLia.ObjectDetailManager(new BinaryReader(saved), 3).GetModel("box").Objects[0];
            Assert.Equal(box.VertexArray, again.VertexArray);
            Assert.Equal(box.TexturesArray, again.TexturesArray);
            Assert.Equal(box.FaceArray, again.FaceArray);
        }
    }

    // Two top-level instances "sub1" and "xsub1" of the same sub-assembly: both paths to p1 are kept.
    [Fact]
    public void KeepsPathsThroughParentsWhoseNamesEndAlike()
    {
        string dir = Dir(), xml = Path.Combine(dir, "m.xml"), bin = Path.Combine(dir, "m.bin");
        // xsub1 is added as a second child of NULL and a second instance of asm, giving two paths
        // to p1.
        File.WriteAllText(xml, Model.Replace("<child id='sub1'/>", "<child id='sub1'/><child id='xsub1'/>")
            .Replace("<pdn_instance name='sub1' child='asm'/>", "<pdn_instance name='sub1' child='asm'/><pdn_instance name='xsub1' child='asm'/>"));
        Assert.True(Convert(xml, bin));
        using (var reader = new DrBinaryReader(bin))
            Assert.Equal(new[] { "sub1:p1", "xsub1:p1" }, reader.GetPaths("p1", ':'));
        using (var reader = new VelteMex.DrBinaryReader(bin))
            Assert.Equal(new[] { "sub1:p1", "xsub1:p1" }, reader.GetPaths("p1", ':'));
    }

    // Renaming the root part keeps other children and escaped text as they were.
    [Fact]
    public void RenamingTheRootPartKeepsTheRestOfTheFile()
    {
        string xml = Path.Combine(Dir(), "p.xml");
        // NULL holds root and b, and the detail text carries an escaped ampersand.
        File.WriteAllText(xml, "<psobject_obj><obj_counts pdn_instance_count='1' pdn_object_count='2'><obj_block_count details='1'><obj_detail_count name='root'/>"
            + "</obj_block_count></obj_counts><pdn_object name='NULL'><children><child id='root'/><child id='b'/></children></pdn_object>"
            + "<pdn_instance name='root' child='root'/><obj_block><obj_detail name='root'>o a &amp; b</obj_detail></obj_block></psobject_obj>");
        new EditIntermediateXml(xml).RenamePartWithRoot("bracket");
        var doc = System.Xml.Linq.XDocument.Load(xml);
        // Only root is renamed; b keeps its place after it.
        Assert.Equal(new[] { "bracket", "b" }, doc.Descendants("child").Select(c => (string)c.Attribute("id")));
        // Loading decodes the entity, so the text was still escaped when saved back.
        Assert.Equal("o a & b", doc.Descendants("obj_detail").Single().Value);
    }

    [Fact]
    public void ParsesOptions()
    {
        Parse("in.gco", "out.dat");
        // The output extension is replaced: out.dat gives out.bin.
        Assert.Equal("out.bin", Field("m_binFilePath"));

        // count_only in the output position means no .bin is written.
        Parse("in.gco", "count_only", "leafnode_file", "l.txt");
        Assert.Null(Field("m_binFilePath"));
        Assert.True((bool)Field("m_countOnly"));
        Assert.Equal("l.txt", Field("m_leafFilePath"));

        // The obj option turns the output into out.obj and clears the .bin path.
        Parse("in.gco", "out.x", "obj");
        Assert.Equal("out.obj", Field("m_objFilePath"));
        Assert.Null(Field("m_binFilePath"));

        Parse("in.gco", "o.bin", "max_version", "zz");
        // A non-numeric version leaves the default 3.
        Assert.Equal((byte)3, Field("m_maxWriteVersion"));
        Parse("in.gco", "o.bin", "max_version", "1", "retain_texture");
        // With retain_texture a requested version 1 is raised to 2.
        Assert.Equal((byte)2, Field("m_maxWriteVersion"));

        Parse("in.gco", "o.bin", "units_mm", "25.4");
        Assert.True((bool)Field("m_setUnits"));
        Assert.Equal(25.4, Field("m_unitsMm"));
        Parse("in.gco", "o.bin", "units_mm", "abc");
        // Units that fail to parse leave m_setUnits false.
        Assert.False((bool)Field("m_setUnits"));

        Parse("in.bellelin", "o.bin", "pmi_xml_file");
        // The PMI path is the input name with its dot made an underscore and .xml appended:
        // in.bellelin gives in_bellelin.xml.
        Assert.Equal("in_bellelin.xml", Field("m_pmiXmlFilePath"));
    }
}
