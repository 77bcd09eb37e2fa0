/*
 * Loads a model described by an XML stream on a BackgroundWorker thread, building an
 * AssemblyDefinition of objects and instances and an ObjectDetailManager of mesh and material
 * data. LoadModelFile walks the top-level elements and hands each one's subtree to a reader.
 * obj_counts fills the totals and capacities, pdn_object and pdn_instance build the hierarchy, and
 * obj_block carries OBJ-style geometry lines and MTL-style material lines. Progress is published
 * through a volatile stage counter and a locked queue of mesh names whose geometry has been
 * parsed, which another thread can drain with HasNextName and NextName. Errors and cancellation
 * end the read loops, and IsComplete becomes true when the worker finishes or the load is
 * cancelled.
 */
using CalraTor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ValneLia
{
    /// <summary>
    /// The stream is disposed in LoadModelFile's finally block, so each instance supports a single
    /// load.
    /// </summary>
    public class LoadModelData
    {
        private readonly string _name;
        /// <summary>
        /// Once passed in, this stream belongs to this object. LoadModelFile disposes it when the
        /// read ends, whether the read succeeded, failed or was cancelled.
        /// </summary>
        private readonly Stream _modelStream;
        private readonly AssemblyDefinition _assemblyDef;
        private readonly ObjectDetailManager _objectDetails;
        /// <summary>
        /// Names of meshes whose geometry parsing has ended, in the order they ended. The worker
        /// thread writes them, and HasNextName and NextName read them, always under _queueLock.
        /// </summary>
        private readonly Queue<string> _loadedObjectNames = new Queue<string>();
        private readonly object _queueLock = new object();
        private readonly BackgroundWorker _worker;
        /// <summary>
        /// Keyed by object name. ReadObjectDocument adds or replaces one entry for each object that
        /// has a GCO document, so the last such document read for an object wins.
        /// </summary>
        private Dictionary<string, string> _externalGcoFilepaths = new Dictionary<string, string>();

        /// <summary>
        /// Volatile because the worker increments it while another thread polls LoadStage. It goes
        /// up once after obj_counts, once when an obj_block starts, and once for each obj_detail
        /// that has content.
        /// </summary>
        private volatile int _loadStage;

        public LoadModelData(string name, Stream modelStream) {
            _name = name;
            _modelStream = modelStream;
            _loadStage = 0;

            _assemblyDef = new AssemblyDefinition(name);
            _objectDetails = new ObjectDetailManager();
            
            _worker = new BackgroundWorker();
            // LoadModelFile runs on a thread-pool thread once RunWorkerAsync is called. The lambda
            // ignores the event arguments, so cancellation is seen only through the
            // CancellationPending checks.
            _worker.DoWork += (s, e) => LoadModelFile();
            // CancelAsync in CancelLoad is only allowed with this set; otherwise BackgroundWorker
            // throws InvalidOperationException.
            _worker.WorkerSupportsCancellation = true;
        }

        public string Name {
            get { return _name; }
        }

        public AssemblyDefinition AssemblyDefinition {
            get { return _assemblyDef; }
        }

        public ObjectDetailManager ObjectDetailManager {
            get { return _objectDetails; }
        }

        /// <summary>
        /// Dictionary giving the filepath for additional GCO files [name of reference on AssemblyDefinition, filepath]
        /// </summary>
        public Dictionary<string, string> ExternalGcoFilepaths {
            // Filled by ReadObjectDocument while pdn_object elements are read.
            get => _externalGcoFilepaths;
        }

        /// <summary>
        /// Set immediately by CancelLoad and by LoadModelFile's finally block, so it can become
        /// true before the worker has actually stopped.
        /// </summary>
        public bool IsComplete { get; private set; }

        public int LoadStage {
            get { return _loadStage; }
        }

        /// <summary>
        /// Lets a consumer poll for finished meshes before calling NextName.
        /// </summary>
        public bool HasNextName {
            get {
                lock (_queueLock) {
                    return (_loadedObjectNames.Count > 0);
                }
            }
        }

        /// <summary>
        /// Removes and returns the oldest finished mesh name. Queue.Dequeue throws
        /// InvalidOperationException when the queue is empty, so check HasNextName first. With more
        /// than one consumer, the queue can empty between the two calls.
        /// </summary>
        public string NextName {
            get {
                lock (_queueLock) {
                    return _loadedObjectNames.Dequeue();
                }
            }
        }

        /// <summary>
        /// This total and the ones below are filled by ReadCounts from the obj_counts element and
        /// stay zero until it is read.
        /// </summary>
        public int TotalMeshDetails { get; private set; }

        public int TotalMeshes { get; private set; }

        public int TotalMaterials { get; private set; }

        public int TotalTriangles { get; private set; }
        
        public int TotalPoints { get; private set; }

        /// <summary>
        /// Set when a reader throws, or when ParseObjLine reports a bad vertex, normal, texture or
        /// face line.
        /// </summary>
        public bool IsError { get; private set; }

        public bool WasCancelled { get; private set; }
        public String Error { get; private set; }

        /// <summary>
        /// Each call adds another RunWorkerCompleted handler. The callback runs after LoadModelFile
        /// returns, including after an error or cancellation, because LoadModelFile catches its own
        /// exceptions.
        /// </summary>
        public void LoadInBackground(Action completedAction) {
            _worker.RunWorkerCompleted += (a, b) => {
                completedAction.Invoke();
            };
            // BackgroundWorker throws InvalidOperationException if the worker is already busy.
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Only requests cancellation. The worker stops at its next CancellationPending check in
        /// LoadModelFile, ReadObject, ReadObjectData or the fallback line loop of ReadObjectDetail.
        /// The chunked line loop does not check it, so a mesh already being parsed in chunks
        /// finishes first.
        /// </summary>
        public void CancelLoad() {
            if (!WasCancelled) {
                _worker.CancelAsync();
                WasCancelled = true;
                IsComplete = true;
            }
        }

        /// <summary>
        /// Runs on the worker thread and does only the top-level dispatch. Each recognised element
        /// is handed to its reader as a subtree, and disposing that subtree reader leaves this
        /// reader on the element's end, so this loop does not see its content again.
        /// </summary>
        private void LoadModelFile() {
            try {
                string value;

                using (XmlReader reader = XmlReader.Create(_modelStream)) {
                    // IsError and CancellationPending are checked at every node, so a failed
                    // geometry line or a cancel stops any further elements from being read.
                    while (reader.Read() && !IsError && !_worker.CancellationPending) {
                        if (reader.NodeType == XmlNodeType.Element) {
                            switch (reader.Name) {
                                case "psobject_obj":
                                    // The units attribute is optional and is only applied when
                                    // present.
                                    if ((value = reader.GetAttribute("units")) != null) _assemblyDef.SetUnits(value.ToFloat());
                                    break;
                                case "obj_counts":
                                    using (XmlReader countsReader = reader.ReadSubtree()) ReadCounts(countsReader);
                                    break;
                                case "pdn_object":
                                    using (XmlReader objectReader = reader.ReadSubtree()) ReadObject(objectReader);
                                    break;
                                case "pdn_instance":
                                    using (XmlReader instanceReader = reader.ReadSubtree()) ReadInstance(instanceReader);
                                    break;
                                case "obj_block":
                                    using (XmlReader objectDataReader = reader.ReadSubtree()) ReadObjectData(objectDataReader);
                                    break;
                            }
                        }
                    }
                }
            } catch (Exception e) {
                IsError = true;
                Error = "Failed to process model data.\n\n" + e.Message + "\n" + e.StackTrace;
                Console.Out.WriteLine(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
            } finally {
                // Runs on every exit, so the stream is closed and IsComplete becomes true even
                // after an error.
                _modelStream?.Dispose();
                IsComplete = true;
            }
        }

        /// <summary>
        /// Reads obj_counts. The root attributes size the assembly, and each obj_detail_count
        /// registers a ModelData with its per-mesh vertex and face counts. obj_counts must come
        /// before obj_block, because ReadObjectDetail looks up the ModelData added here.
        /// </summary>
        private void ReadCounts(XmlReader reader) {
            using (reader) {
                // Moves the subtree reader onto the obj_counts element itself so its attributes
                // can be read.
                reader.Read();

                TotalMeshes = 0;
                TotalMeshDetails = 0;
                TotalTriangles = 0;
                TotalPoints = 0;

                int pdn_instancecount = reader.GetAttribute("pdn_instance_count").ToInt();
                int pdn_objectcount = reader.GetAttribute("pdn_object_count").ToInt();
                TotalMaterials = reader.GetAttribute("obj_material_count").ToInt();

                _assemblyDef.SetCapacities(pdn_instancecount, pdn_objectcount);
                

                // Walks the children of obj_counts; an end tag at this level ends the walk.
                while (reader.Read() && (reader.NodeType != XmlNodeType.EndElement)) {
                    if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "obj_block_count")) {
                        TotalMeshDetails = reader.GetAttribute("details").ToInt();
                        _objectDetails.SetMeshCapacities(TotalMeshDetails);

                        // This inner loop reads to the end of the subtree, so it takes every later
                        // obj_detail_count, however deeply nested. The outer loop then ends
                        // because Read returns false.
                        while (reader.Read()) {
                            if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "obj_detail_count")) {

                                string name = reader.GetAttribute("name");
                                int numInstances = reader.GetAttribute("objects").ToInt();
                                int[] vertices = reader.GetAttribute("vertices").ToInts();
                                int[] triangles = reader.GetAttribute("faces").ToInts();

                                // The objects attribute is the number of meshes using this detail,
                                // so TotalMeshes sums it over all details.
                                TotalMeshes += numInstances;

                                for (int i = 0; i < triangles.Length; i++) {
                                    TotalTriangles += triangles[i];
                                }

                                // Points are counted only when both lists have the same length,
                                // and an entry with zero faces counts its vertices as free points.
                                // For vertices 10,5 and faces 0,4, this adds 10 to TotalPoints,
                                // while TotalTriangles gains 4.
                                if (vertices.Length == triangles.Length) {
                                    for (int i = 0; i < vertices.Length; i++) {
                                        int verts = vertices[i];

                                        if (triangles[i] == 0) {
                                            if (verts > 0) {
                                                TotalPoints += verts;
                                            }
                                        }
                                    }
                                }

                                try {
                                    // AddModel returns false for a name it already holds; the
                                    // duplicate is logged and loading continues.
                                    if (!_objectDetails.AddModel(name, numInstances, new ModelData(name, numInstances, vertices, triangles))) {
                                        Console.WriteLine("Duplicate model: '{0}'", name);
                                    }
                                } catch (OutOfMemoryException e) {
                                    Console.WriteLine("OutOfMemoryException");
                                    Console.WriteLine("Not enought memory to store model data. The system may be low on RAM or the numbers of vertices/faces read from the data are invalid");
                                    Console.WriteLine("Object:");
                                    Console.WriteLine("  Name = {0}", name);
                                    Console.WriteLine("  Meshes = {0}", numInstances);
                                    Console.WriteLine("  Vertices = {0}", string.Join(", ", vertices));
                                    Console.WriteLine("  Faces = {0}", string.Join(", ", triangles));

                                    throw e;
                                }
                            }
                        }

                        // Material capacity is sized from the mesh total once all details have
                        // been counted.
                        _objectDetails.SetMaterialCapacities(TotalMeshes);
                    }
                }
            }
            // Advances one stage whether or not obj_block_count was present.
            _loadStage++;
        }

        /// <summary>
        /// Adds one pdn_object and its child ids to the assembly. For an object without children,
        /// it also reads the object's document entries.
        /// </summary>
        private void ReadObject(XmlReader reader) {
            using (reader) {
                reader.Read();

                string tag = reader.Name;
                string name = reader.GetAttribute("name");
                // While RootName is still null, an object named NULL is registered under the name
                // given to the constructor instead.
                if (_assemblyDef.RootName == null && name == "NULL") {
                    name = _name;
                }
                _assemblyDef.AddObject(name);
                
                // Stops at cancellation or at the end tag that matches this object's own element
                // name.
                while (!_worker.CancellationPending && reader.Read() && !((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == tag))) {
                    if (reader.NodeType == XmlNodeType.Element) {
                        if (reader.Name == "children") {
                            while (reader.Read() && !((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "children"))) {
                                if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "child")) {
                                    _assemblyDef.AddChild(name, reader.GetAttribute("id"));
                                }
                            }
                        } else if (reader.Name == "documents") {
                            while (reader.Read() && !((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "documents"))) {
                                if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "doc")) {
                                    // HasChildren is checked when each doc is met, so the result
                                    // depends on children appearing before documents inside the
                                    // object.
                                    if (!_assemblyDef.HasChildren(name)) {
                                        // ReadSubtree hands over only the doc element. Once
                                        // ReadObjectDocument disposes that reader, this reader
                                        // sits on the doc end tag.
                                        ReadObjectDocument(name, reader.ReadSubtree());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the path, name and type texts of one doc element. For a GCO document, it
        /// records the combined file path under the owning object's name.
        /// </summary>
        private void ReadObjectDocument(string name, XmlReader reader) {
            string path = null;
            string localFile = null;
            string type = null;
            
            using (reader) {
                reader.Read();

                if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "doc")) {
                    // Steps past the doc start tag. ReadElementContentAsString already moves past
                    // the element it reads, so only unrecognised nodes need an explicit Read to
                    // make progress.
                    reader.Read();
                    while (!reader.EOF && !((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "doc"))) {
                        if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "path")) {
                            path = reader.ReadElementContentAsString();
                        } else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "name")) {
                            localFile = reader.ReadElementContentAsString();
                        } else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "type")) {
                            type = reader.ReadElementContentAsString();
                        } else {
                            reader.Read();
                        }
                    }
                }
            }

            // The type match ignores case, so gco and GCO both qualify. All three texts must be
            // present. Path.Combine inserts a separator when path lacks a trailing one.
            if (type != null && string.Compare(type, "GCO", true) == 0 && localFile != null && path != null) {
                string fPath = Path.Combine(path, localFile);
                if (!_externalGcoFilepaths.Keys.Where(a => a == name).Any()) {
                    _externalGcoFilepaths.Add(name, fPath);
                } else {
                    _externalGcoFilepaths[name] = fPath;
                }
            }
        }

        /// <summary>
        /// Registers one pdn_instance under its name, linked to the object named by its child
        /// attribute. Transform, position and scale are optional and are applied only when present.
        /// </summary>
        private void ReadInstance(XmlReader reader) {
            using (reader) {
                reader.Read();

                string value;
                string name = reader.GetAttribute("name");

                _assemblyDef.AddInstance(name, reader.GetAttribute("child"));

                if ((value = reader.GetAttribute("transform")) != null) _assemblyDef.SetTransform(name, value.ToFloats());
                if ((value = reader.GetAttribute("position")) != null) _assemblyDef.SetPosition(name, value.ToFloats());
                if ((value = reader.GetAttribute("scale")) != null) _assemblyDef.SetScale(name, value.ToFloat());
            }
        }

        /// <summary>
        /// Reads obj_block. Each element inside it is consumed whole as a subtree; obj_detail and
        /// obj_material go to their readers, and any other element is skipped along with its
        /// content.
        /// </summary>
        private void ReadObjectData(XmlReader reader) {
            using (reader) {
                // Entering the block counts as a stage before any detail is read.
                _loadStage++;
                // Positions on obj_block itself, so the loop below starts with its content.
                reader.Read();
                while (reader.Read() && !IsError && !_worker.CancellationPending) {
                    if (reader.NodeType == XmlNodeType.Element) {
                        using (XmlReader objectReader = reader.ReadSubtree()) {
                            // reader.Name still names the element here, because creating the
                            // subtree reader does not move the outer reader.
                            switch (reader.Name) {
                                case "obj_detail":
                                    ReadObjectDetail(objectReader);
                                    break;
                                case "obj_material":
                                    ReadObjectMaterial(objectReader);
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Feeds the text of one obj_detail, as OBJ-style lines, to ParseObjLine for the ModelData
        /// that ReadCounts registered under the same name, then queues the name. The text is read
        /// in chunks when the reader supports it, and as one string otherwise.
        /// </summary>
        private void ReadObjectDetail(XmlReader reader) {
            using (reader) {
                reader.Read();
                string line;
                int lineNumber = 0;
                string name = reader.GetAttribute("name");
                ModelData modelData = _objectDetails.GetModel(name);

                // Moves onto the text node. If the element has nothing after its start, nothing is
                // parsed, queued or counted.
                if (reader.Read()) {
                    if (reader.CanReadValueChunk) {
                        // Reading 2048 characters at a time keeps the memory per read fixed,
                        // however large the mesh text is.
                        int chunksize = 1024 * 2;
                        var buffer = new char[chunksize];
                        int numRead = chunksize;
                        string leftOverStr = null;

                        do {
                            numRead = reader.ReadValueChunk(buffer, 0, chunksize);

                            // The buffer still holds characters from earlier reads beyond numRead,
                            // so the string is cut back to the fresh part.
                            string convStr = new string(buffer);

                            convStr = convStr.Substring(0, numRead);

                            // The held-back partial line is joined to the front of the new text.
                            // For example, a chunk ending in 'v 4 5' holds that back, and a next
                            // chunk of ' 6' plus a newline completes the line 'v 4 5 6'.
                            if (!string.IsNullOrWhiteSpace(leftOverStr)) {
                                convStr = leftOverStr + convStr;
                            }

                            // Split leaves one element after the last newline, and it is empty
                            // when the chunk ends exactly on a newline.
                            string[] lines = convStr.Split('\n');
                            for (int i = 0; i < lines.Length && !IsError; i++) {

                                // Removes the carriage return of CRLF line endings.
                                line = lines[i].Trim('\r');

                                // The last element after the split has no trailing newline yet, so
                                // it may be incomplete. It is held back as leftOverStr instead of
                                // being parsed, unless the last read returned no data. Only the
                                // earlier elements are known to be whole lines.
                                if (i != (lines.Length - 1) || numRead == 0) {
                                    if (!string.IsNullOrEmpty(line)) {

                                        // Only non-empty lines are counted, so the line numbers in
                                        // messages skip blank lines.
                                        lineNumber++;
                                        bool innerIsError = false;
                                        string innerError = null;
                                        ParseObjLine(modelData, line, name, lineNumber, ref innerIsError, ref innerError);
                                        // IsError and Error take the outcome of each line in turn.
                                        // A true IsError ends both loops at the line that set it.
                                        IsError = innerIsError;
                                        Error = innerError;

                                    }
                                } else {
                                    if (!string.IsNullOrEmpty(line)) {
                                        //continue Chunking process
                                        leftOverStr = line;
                                    } else {
                                        // Clears the held-back text when the chunk ended on a
                                        // newline, so it is not prepended again.
                                        leftOverStr = null;
                                    }

                                }

                            }
                        } while (numRead > 0 && !IsError);

                    } else {
                        // Used when the reader can't read value chunks: the whole text is taken as
                        // one string and split with ReadLine.
                        String val = null;
                        try {

                            val = reader.Value;

                        } catch (OutOfMemoryException) {
                            //We've run out of memory, so create a temporary file on disk
                            //where we can put the file contents

                            var fileTemp = Path.GetTempFileName();
                            // The temporary file gets the Temporary attribute and is filled
                            // through ReadValueChunk in 2048-character pieces until a read returns
                            // zero.
                            var tempFileInfo = new FileInfo(fileTemp);
                            tempFileInfo.Attributes = FileAttributes.Temporary;

                            using (FileStream fileStream = new FileStream(fileTemp, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) {
                                using (var streamWriter = new StreamWriter(fileStream)) {

                                    int chunksize = 1024 * 2;
                                    char[] buffer = new char[chunksize];

                                    int numRead = chunksize;

                                    do {


                                        numRead = reader.ReadValueChunk(buffer, 0, chunksize);

                                        var localString = new string(buffer);

                                        localString = localString.Substring(0, numRead);

                                        streamWriter.Write(localString);

                                    } while (numRead > 0);




                                }
                            }
                        }

                        // StringReader.ReadLine accepts \n, \r and \r\n line ends. Unlike the
                        // chunked path, this loop also stops on cancellation and counts blank
                        // lines in lineNumber.
                        using (StringReader stringReader = new StringReader (val)) {
                            while (((line = stringReader.ReadLine()) != null) && !IsError && !_worker.CancellationPending) {
                                lineNumber++;
                                bool innerIsError = false;
                                string innerError = null;
                                ParseObjLine(modelData, line, name, lineNumber, ref innerIsError, ref innerError);
                                IsError = innerIsError;
                                Error = innerError;
                            }
                        }
                    }

                    // A name is queued only after its parsing loop has ended, including when that
                    // loop ended on an error. The lock pairs with the one in HasNextName and
                    // NextName.
                    lock (_queueLock) {
                        _loadedObjectNames.Enqueue(name);
                    }
                    _loadStage++;
                }
            }
        }

        /// <summary>
        /// Parses one OBJ-style line into modelData. Problems with the line are reported through
        /// the ref parameters, while exceptions from the conversions or the ModelData calls are
        /// only printed and loading goes on.
        /// </summary>
        private void ParseObjLine(ModelData modelData, string line, string name, int lineNumber, ref bool IsError, ref string Error) {
            // Lines under three characters leave IsError false and only set the message, so they
            // do not stop the load.
            if (line.Length < 3) {
                IsError = false;
                Error = string.Format("Line too short for object {0} at line {1}: {2}", name, lineNumber, line);
                return;
            }

            // An empty separator array makes Split break on any whitespace, and RemoveEmptyEntries
            // drops the gaps, so 'v  1 2 3' yields four tokens.
            string[] lineData = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);

            if (lineData.Length < 2) {
                IsError = false;
                Error = string.Format("Line has too few values for object {0} at line {1}: {2}", name, lineNumber, line);
                return;
            }

            try {
                switch (lineData[0]) {
                    // The object name is the rest of the line after 'o ', so it may contain
                    // spaces.
                    case "o": modelData.StartObject(line.Substring(2).Trim()); break;
                    case "v":
                        if (lineData.Length > 3) {
                            modelData.AddVertex(lineData[1].ToFloat(), lineData[2].ToFloat(), lineData[3].ToFloat());
                            // Seven tokens give an RGB vertex colour with alpha 1, and eight give
                            // RGBA; for example, 'v 0 0 0 1 0 0' adds a red vertex with alpha 1.
                            // Other lengths above three add only the position.
                            if (lineData.Length == 7) modelData.AddVertexColour(lineData[4].ToFloat(), lineData[5].ToFloat(), lineData[6].ToFloat(), 1f);
                            else if (lineData.Length == 8) modelData.AddVertexColour(lineData[4].ToFloat(), lineData[5].ToFloat(), lineData[6].ToFloat(), lineData[7].ToFloat());
                        } else {
                            IsError = true;
                            Error = string.Format("Invalid vertex for object {0} at line {1}: {2}", name, lineNumber, line);
                            return;
                        }

                        break;
                    case "vn":
                        if (lineData.Length > 3) {
                            modelData.AddNormal(lineData[1].ToFloat(), lineData[2].ToFloat(), lineData[3].ToFloat());
                        } else {
                            IsError = true;
                            Error = string.Format("Invalid normal for object {0} at line {1}: {2}", name, lineNumber, line);
                            return;
                        }

                        break;
                    case "vt":
                        if (lineData.Length > 2) {
                            modelData.AddTexture(lineData[1].ToFloat(), lineData[2].ToFloat());
                        } else if (lineData.Length > 1) {
                            // A texture with one coordinate gets 0 as its second.
                            modelData.AddTexture(lineData[1].ToFloat(), 0f);
                        } else {
                            IsError = true;
                            Error = string.Format("Invalid texture for object {0} at line {1}: {2}", name, lineNumber, line);
                            return;
                        }

                        break;
                    case "usemtl":
                        // Material names may contain spaces, so the tokens after usemtl are
                        // rejoined with single spaces.
                        modelData.SetMaterial(String.Join(" ", lineData.Skip(1)));
                        break;
                    case "f":
                        if (lineData.Length == 4) {
                            // Only three-index faces are accepted. OBJ indices start at 1, so 'f 1
                            // 2 3' adds the face 0, 1, 2.
                            modelData.AddFace(lineData[1].ToInt() - 1, lineData[2].ToInt() - 1, lineData[3].ToInt() - 1);
                        } else {
                            IsError = true;
                            Error = string.Format("Invalid face for object {0} at line {1}: {2}", name, lineNumber, line);
                            return;
                        }

                        break;
                    default: break;
                }
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                Console.WriteLine("{0}: '{1}' '{2}'", lineNumber, line, name);
            }
        }
        
        /// <summary>
        /// Reads MTL-style text from obj_material. Each newmtl line starts a material, and the
        /// parameter lines after it apply to that name; lines before any newmtl apply to the empty
        /// name.
        /// </summary>
        private void ReadObjectMaterial(XmlReader reader) {
            using (reader) {
                reader.Read();
                
                string name = string.Empty;
                string s;

                // A token is either a double-quoted run or a run of non-whitespace, and the match
                // value keeps the quotes. For example, map_Kd "my tex.png" gives two tokens, the
                // second still quoted.
                Regex mapSplit = new Regex(@"""([^""]+)""|\S+");
                string[] specialMapCommands = new[] {
                    "map_Kd", "bump", "map_bump", "map_Ka", "map_Ks", "map_Ns",
                    "map_d", "decal", "disp", "map_pr", "map_RMA", "UXRiteMeasuredMaterial"
                };
                

                // ReadElementContentAsString takes the whole text of the element at once.
                using (StringReader stringReader = new StringReader(reader.ReadElementContentAsString())) {
                    while ((s = stringReader.ReadLine()) != null) {
                        var sChunks = mapSplit.Matches(s).Cast<Match>().Select(a => a.Value).ToArray();
                        if (sChunks.Length > 0 && sChunks[0] == "newmtl") {
                            name = String.Join(" ", sChunks.Skip(1));

                            if (!_objectDetails.AddMaterial(name)) {
                                Console.WriteLine("Duplicate material: '{0}'", name);
                            }
                        } else if (sChunks.Length == 2) { //OBJ material parameters that take one parameter (not including the identifier)
                            if (sChunks[0] == "d") {
                                _objectDetails.SetTransparency(name, sChunks[1].ToFloat01());
                            } else if (sChunks[0] == "Tr") {
                                _objectDetails.SetTransparency(name, 1f - sChunks[1].ToFloat01());
                            } else if (sChunks[0] == "Ns") {
                                _objectDetails.SetSpecularExponent(name, sChunks[1].ToInt());
                            } else if (sChunks[0] == "Ps") {
                                _objectDetails.SetShinines(name, sChunks[1].ToFloat01());
                            } else if (sChunks[0] == "Pr") {
                                _objectDetails.SetShinines(name, 1f - sChunks[1].ToFloat01());
                            } else if (sChunks[0] == "map_Kd") {
                                _objectDetails.SetMapFile(name, "Texture", sChunks[1]);
                            } else if (sChunks[0] == "bump" || sChunks[0] == "map_bump") {
                                _objectDetails.SetMapFile(name, "BumpMap", sChunks[1]);
                            } else if (sChunks[0] == "map_Ka") {
                                _objectDetails.SetMapFile(name, "TextureAmbient", sChunks[1]);
                            } else if (sChunks[0] == "map_Ks") {
                                _objectDetails.SetMapFile(name, "TextureSpecular", sChunks[1]);
                            } else if (sChunks[0] == "map_Ns") {
                                _objectDetails.SetMapFile(name, "TextureSpecularExponent", sChunks[1]);
                            } else if (sChunks[0] == "map_d") {
                                _objectDetails.SetMapFile(name, "TextureAlpha", sChunks[1]);
                            } else if (sChunks[0] == "decal") {
                                _objectDetails.SetMapFile(name, "Detail", sChunks[1]);
                            } else if (sChunks[0] == "UXRiteMeasuredMaterial") {
                                _objectDetails.SetMapFile(name, "UXRiteMeasuredMaterial", sChunks[1]);
                            } else if (sChunks[0] == "disp") {
                                _objectDetails.SetMapFile(name, "TextureDisplacement", sChunks[1]);
                            } else if (sChunks[0] == "map_pr") {
                                _objectDetails.SetMapFile(name, "TextureRoughness", sChunks[1]);
                            } else if (sChunks[0] == "map_RMA") {
                                _objectDetails.SetMapFile(name, "TextureOcclusion", sChunks[1]);
                            }
                        } else if (sChunks.Length == 4) { //OBJ material parameters that take 3 parameters (not including the identifer)
                            if (sChunks[0] == "Kd") {
                                _objectDetails.SetDifuse(name, sChunks[1].ToFloat01(), sChunks[2].ToFloat01(), sChunks[3].ToFloat01());
                            } else if (sChunks[0] == "Ks") {
                                _objectDetails.SetSpecular(name, sChunks[1].ToFloat01(), sChunks[2].ToFloat01(), sChunks[3].ToFloat01());
                            } else if (sChunks[0] == "Ke") {
                                _objectDetails.SetEmissive(name, sChunks[1].ToFloat01(), sChunks[2].ToFloat01(), sChunks[3].ToFloat01());
                            } else if (sChunks[0] == "Ka") {
                                _objectDetails.SetAmbient(name, sChunks[1].ToFloat01(), sChunks[2].ToFloat01(), sChunks[3].ToFloat01());
                            }
                        }

                        //OBJ material parameters that have a variable number of variables (not including the identifier)
                        //Lump together for the moment as it makes parsing OBJ file MTL configurations easier.
                        if (sChunks.Length > 2 && specialMapCommands.Contains(sChunks[0])) { 
                            if (sChunks[0] == "map_Kd") {
                                _objectDetails.SetMapFile(name, "Texture", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "bump" || sChunks[0] == "map_bump") {
                                _objectDetails.SetMapFile(name, "BumpMap", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "map_Ka") {
                                _objectDetails.SetMapFile(name, "TextureAmbient", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "map_Ks") {
                                _objectDetails.SetMapFile(name, "TextureSpecular", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "map_Ns") {
                                _objectDetails.SetMapFile(name, "TextureSpecularExponent", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "map_d") {
                                _objectDetails.SetMapFile(name, "TextureAlpha", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "decal") {
                                _objectDetails.SetMapFile(name, "Detail", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "UXRiteMeasuredMaterial") {
                                _objectDetails.SetMapFile(name, "UXRiteMeasuredMaterial", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "disp") {
                                _objectDetails.SetMapFile(name, "TextureDisplacement", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "map_pr") {
                                _objectDetails.SetMapFile(name, "TextureRoughness", String.Join(" ", sChunks.Skip(1)));
                            } else if (sChunks[0] == "map_RMA") {
                                _objectDetails.SetMapFile(name, "TextureOcclusion", String.Join(" ", sChunks.Skip(1)));
                            }
                        }
                    }
                }
            }
        }
    }
}
