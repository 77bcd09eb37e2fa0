/*
 * Parses an XML model description on a background thread into an assembly hierarchy and per-model
 * mesh and material data. LoadInBackground starts a worker that runs LoadModelFile, which scans
 * the stream for known elements and hands each one, as its own subtree reader, to a matching Read
 * method. The counts element sizes the containers, object and instance elements build the
 * hierarchy, and block elements hold mesh text and material text. The worker reports progress
 * through LoadStage and the name queue, which another thread can poll during the load, and it sets
 * IsComplete, IsError and Error when it stops.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using CalraTor;
using UnityEngine;

// ReSharper disable ForCanBeConvertedToForeach
namespace ValneLia
{
    public class LoadModelData
    {
        /// <summary>
        /// Names of parsed meshes, filled by the worker and drained by the polling thread; every
        /// access goes through _queueLock.
        /// </summary>
        private readonly Queue<string> _loadedObjectNames = new Queue<string>();
        private readonly object _queueLock = new object();

        private readonly string _name;
        private readonly Stream _modelStream;
        private readonly AssemblyDefinition _assemblyDef;
        private readonly ObjectDetailManager _objectDetails;
        private readonly BackgroundWorker _worker;

        /// <summary>
        /// Written only from the worker thread and read from others; volatile keeps those reads
        /// current. It rises once after the counts, once when each block element starts and once
        /// per parsed mesh.
        /// </summary>
        private volatile int _loadStage;

        public LoadModelData(string name, Stream modelStream)
        {
            _name = name;
            _modelStream = modelStream;
            _loadStage = 0;

            _assemblyDef = new AssemblyDefinition(name);
            _objectDetails = new ObjectDetailManager();

            _worker = new BackgroundWorker();
            // DoWork runs on a thread-pool thread, so all the parsing below happens off the
            // calling thread.
            _worker.DoWork += (s, e) => LoadModelFile();
            _worker.WorkerSupportsCancellation = true;
        }

        public string Name
        {
            get { return _name; }
        }
        public AssemblyDefinition AssemblyDefinition
        {
            get { return _assemblyDef; }
        }
        public ObjectDetailManager ObjectDetailManager
        {
            get { return _objectDetails; }
        }

        /// <summary>
        /// Set true by the worker's finally block, or at once by CancelLoad.
        /// </summary>
        public bool IsComplete { get; private set; }

        public int LoadStage
        {
            get { return _loadStage; }
        }

        public bool HasNextName
        {
            get
            {
                lock (_queueLock)
                {
                    return _loadedObjectNames.Count > 0;
                }
            }
        }

        /// <summary>
        /// Dequeue throws when the queue is empty, so check HasNextName first; with a single
        /// consumer the item seen there is still present.
        /// </summary>
        public string NextName
        {
            get
            {
                lock (_queueLock)
                {
                    return _loadedObjectNames.Dequeue();
                }
            }
        }

        /// <summary>
        /// These totals come from the counts element, not from the mesh data parsed later.
        /// </summary>
        public int TotalMeshDetails { get; private set; }

        public int TotalMeshes { get; private set; }

        public int TotalMaterials { get; private set; }

        public int TotalTriangles { get; private set; }

        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// The callback runs through RunWorkerCompleted after LoadModelFile returns, whether the
        /// load finished, failed or was cancelled.
        /// </summary>
        public void LoadInBackground(Action completedAction)
        {
            _worker.RunWorkerCompleted += (a, b) => completedAction();
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// This only requests cancellation: the parse loops stop at their next CancellationPending
        /// check. IsComplete is set here at once so that pollers stop waiting.
        /// </summary>
        public void CancelLoad()
        {
            if (!WasCancelled)
            {
                _worker.CancelAsync();
                WasCancelled = true;
                IsComplete = true;
            }
        }

        private void LoadModelFile()
        {
            try
            {
                string attributeValue;
                using (XmlTextReader modelReader = new XmlTextReader(_modelStream))
                {
                    // With no resolver, external DTD or entity references are not fetched while
                    // reading the stream.
                    modelReader.XmlResolver = null;
                    // IsError is checked so that an error recorded inside a Read method ends the
                    // scan at the next node.
                    while (modelReader.Read() && !IsError && !_worker.CancellationPending)
                    {
                        if (modelReader.NodeType == XmlNodeType.Element)
                        {
                            switch (modelReader.Name)
                            {
                                case "psobject_obj":
                                    if ((attributeValue = modelReader.GetAttribute("units")) != null)
                                    {
                                        _assemblyDef.SetUnits(attributeValue.ToFloat());
                                    }
                                    break;
                                case "obj_counts":
                                    // ReadSubtree gives a reader confined to this element.
                                    // Disposing it in the Read method moves the outer reader to
                                    // the element's end, so the scan resumes after it.
                                    ReadCounts(modelReader.ReadSubtree());
                                    break;
                                case "pdn_object":
                                    ReadObject(modelReader.ReadSubtree());
                                    break;
                                case "pdn_instance":
                                    ReadInstance(modelReader.ReadSubtree());
                                    break;
                                case "obj_block":
                                    ReadObjectData(modelReader.ReadSubtree());
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse or conversion failure, including the InvalidDataException from
                // ModelData, becomes an error state instead of leaving the worker.
                IsError = true;
                Error = "Failed to process model data.\n\n" + ex.Message + "\n" + ex.StackTrace;
                Console.Out.WriteLine("EXCEPTION: " + ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                // The stream is disposed here in every case, so the caller must not reuse it after
                // starting the load.
                if (_modelStream != null)
                {
                    _modelStream.Dispose();
                }
                IsComplete = true;
            }
        }

        /// <summary>
        /// Reads the counts element. The instance and object totals size the assembly, and each
        /// detail-count child creates an empty ModelData sized for its meshes.
        /// </summary>
        private void ReadCounts(XmlReader reader)
        {
            using (reader)
            {
                // The subtree reader starts before the element, so one Read is needed to reach its
                // attributes; each Read method below does the same.
                reader.Read();

                TotalMeshes = 0;
                TotalMeshDetails = 0;
                TotalTriangles = 0;

                string name;
                int objectCount;
                int[] vertexCounts, faceCounts;

                int instanceCount = reader.GetAttribute("pdn_instance_count").ToInt();
                int objectCount0 = reader.GetAttribute("pdn_object_count").ToInt();
                TotalMaterials = reader.GetAttribute("obj_material_count").ToInt();

                _assemblyDef.SetCapacities(instanceCount, objectCount0);

                while (reader.Read() && reader.NodeType != XmlNodeType.EndElement)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "obj_block_count")
                        {
                            TotalMeshDetails = reader.GetAttribute("details").ToInt();
                            _objectDetails.SetMeshCapacities(TotalMeshDetails);

                            // This loop has no end-element check and runs to the end of the
                            // subtree, so every element after the block-count element is consumed
                            // here.
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    if (reader.Name == "obj_detail_count")
                                    {
                                        name = reader.GetAttribute("name");
                                        objectCount = reader.GetAttribute("objects").ToInt();
                                        vertexCounts = reader.GetAttribute("vertices").ToInts();
                                        faceCounts = reader.GetAttribute("faces").ToInts();

                                        // Example: objects 2 with faces "12 8" adds 2 meshes and
                                        // 20 triangles; ModelData then reserves 36 and 24 face
                                        // indices.
                                        TotalMeshes += objectCount;
                                        for (int j = 0; j < faceCounts.Length; j++)
                                        {
                                            TotalTriangles += faceCounts[j];
                                        }
                                        _objectDetails.AddModel(name, objectCount, new ModelData(name, objectCount, vertexCounts, faceCounts));
                                    }
                                }
                            }
                            // Reserves one material slot per mesh across all models.
                            _objectDetails.SetMaterialCapacities(TotalMeshes);
                        }
                    }
                }
            }

            _loadStage++;
        }

        /// <summary>
        /// Adds one node to the hierarchy and links to it each id listed under its children
        /// element.
        /// </summary>
        private void ReadObject(XmlReader reader)
        {
            using (reader)
            {
                reader.Read();

                string parentName = reader.GetAttribute("name");

                // The first node named NULL seen while no root exists takes the model's name, so
                // the root is named after the load.
                if (_assemblyDef.RootName == null && parentName == "NULL")
                {
                    parentName = _name;
                }

                // The node is added before its children, so AddChild always finds its parent.
                _assemblyDef.AddObject(parentName);

                while (!_worker.CancellationPending && reader.Read() && reader.NodeType != XmlNodeType.EndElement)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "children")
                        {
                            while (reader.Read() && reader.NodeType != XmlNodeType.EndElement)
                            {
                                if (reader.NodeType == XmlNodeType.Element && reader.Name == "child")
                                {
                                    _assemblyDef.AddChild(parentName, reader.GetAttribute("id"));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers an instance of a child object, then applies transform, position and scale only
        /// when each attribute is present.
        /// </summary>
        private void ReadInstance(XmlReader reader)
        {
            using (reader)
            {
                reader.Read();

                string instanceName, attributeValue;

                instanceName = reader.GetAttribute("name");
                _assemblyDef.AddInstance(instanceName, reader.GetAttribute("child"));

                if ((attributeValue = reader.GetAttribute("transform")) != null)
                {
                    _assemblyDef.SetTransform(instanceName, attributeValue.ToFloats());
                }

                if ((attributeValue = reader.GetAttribute("position")) != null)
                {
                    _assemblyDef.SetPosition(instanceName, attributeValue.ToFloats());
                }

                if ((attributeValue = reader.GetAttribute("scale")) != null)
                {
                    _assemblyDef.SetScale(instanceName, attributeValue.ToFloat());
                }
            }
        }

        private void ReadObjectData(XmlReader reader)
        {
            using (reader)
            {
                // Entering a block raises the stage before any of its meshes is parsed.
                _loadStage++;

                // This Read moves onto the block element itself, so the loop below sees only its
                // descendants.
                reader.Read();
                while (reader.Read() && !IsError && !_worker.CancellationPending)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "obj_detail":
                                ReadObjectDetail(reader.ReadSubtree());
                                break;
                            case "obj_material":
                                ReadObjectMaterial(reader.ReadSubtree());
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses the OBJ-style text of one detail into the ModelData created from the counts, so
        /// the detail's name must match a detail-count name.
        /// </summary>
        private void ReadObjectDetail(XmlReader reader)
        {
            using (reader)
            {
                reader.Read();

                string line;
                string[] lineParts;

                int lineNumber = 0;

                string detailName = reader.GetAttribute("name");
                ModelData def = _objectDetails.GetModel(detailName);

                // The second Read moves from the element to its text node, whose Value holds all
                // of the lines.
                reader.Read();
                using (StringReader detailReader = new StringReader(reader.Value))
                {
                    // The loop stops on an error or a cancellation request. After a cancellation,
                    // the partly filled name is still enqueued below.
                    while ((line = detailReader.ReadLine()) != null && !IsError && !_worker.CancellationPending)
                    {
                        lineNumber++;
                        // Lines shorter than three characters cannot hold a keyword and a value,
                        // so they are skipped along with blank lines.
                        if (line.Length >= 3)
                        {
                            // A null separator array splits on any whitespace, and dropping empty
                            // entries keeps repeated spaces from creating extra parts.
                            lineParts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                            if (lineParts.Length >= 2)
                            {
                                switch (lineParts[0])
                                {
                                    case "o":
                                        // Taking the rest of the line keeps spaces inside the
                                        // name: "o Left Door" gives "Left Door".
                                        def.StartObject(line.Substring(2).Trim());
                                        break;
                                    case "v":
                                        if (lineParts.Length > 3)
                                        {
                                            def.AddVertex(lineParts[1].ToFloat(), lineParts[2].ToFloat(),
                                                lineParts[3].ToFloat());
                                        }
                                        else
                                        {
                                            // This return skips the enqueue and the stage
                                            // increment below, so a mesh that fails here is never
                                            // announced.
                                            IsError = true;
                                            Error = string.Format("Invalid vertex for object {0} at line {1}: {2}",
                                                detailName, lineNumber, line);
                                            return;
                                        }
                                        break;
                                    case "vn":
                                        if (lineParts.Length > 3)
                                        {
                                            def.AddNormal(lineParts[1].ToFloat(), lineParts[2].ToFloat(),
                                                lineParts[3].ToFloat());
                                        }
                                        else
                                        {
                                            IsError = true;
                                            Error = string.Format("Invalid normal for object {0} at line {1}: {2}",
                                                detailName, lineNumber, line);
                                            return;
                                        }
                                        break;
                                    case "usemtl":
                                        def.SetMaterial(lineParts[1]);
                                        break;
                                    case "f":
                                        // Only triangles are accepted. Indices are 1-based in the
                                        // text and stored 0-based, so "f 1 2 3" adds 0, 1 and 2.
                                        if (lineParts.Length == 4)
                                        {
                                            def.AddFace(lineParts[1].ToInt() - 1, lineParts[2].ToInt() - 1,
                                                lineParts[3].ToInt() - 1);
                                        }
                                        else
                                        {
                                            IsError = true;
                                            Error = string.Format("Invalid face for object {0} at line {1}: {2}",
                                                detailName, lineNumber, line);
                                            return;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }

                // The name is enqueued only after the line loop has ended, so a consumer never
                // picks up a mesh while its lines are still being added.
                lock (_queueLock)
                {
                    _loadedObjectNames.Enqueue(detailName);
                }

                _loadStage++;
            }
        }

        /// <summary>
        /// Parses material-library text: each newmtl starts a material, and the following lines set
        /// its values by name until the next newmtl.
        /// </summary>
        private void ReadObjectMaterial(XmlReader reader)
        {
            using (reader)
            {
                reader.Read();
                // Settings that appear before any newmtl are applied under the empty name.
                string name = string.Empty;
                string line;
                string[] lineParts;
                // Reads the element's whole text content in one string, so the reader is past the
                // element afterwards.
                using (StringReader objectReader = new StringReader(reader.ReadElementContentAsString()))
                {
                    while ((line = objectReader.ReadLine()) != null)
                    {
                        lineParts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        if (lineParts.Length == 2)
                        {
                            if (lineParts[0] == "newmtl")
                            {
                                name = lineParts[1];
                                _objectDetails.AddMaterial(name);
                            }
                            else if (lineParts[0] == "d")
                            {
                                // The d value is passed as it is and the Tr value is inverted, so
                                // d 0.75 and Tr 0.25 give the same 0.75.
                                _objectDetails.SetTransparency(name, lineParts[1].ToFloat01());
                            }
                            else if (lineParts[0] == "Tr")
                            {
                                _objectDetails.SetTransparency(name, 1 - lineParts[1].ToFloat01());
                            }
                            else if (lineParts[0] == "Ns")
                            {
                                _objectDetails.SetSpecularExponent(name, lineParts[1].ToInt());
                            }
                            else if (lineParts[0] == "Ps")
                            {
                                // Pr is inverted in the same way, so Pr 0.2 stores the same value
                                // as Ps 0.8.
                                _objectDetails.SetShinines(name, lineParts[1].ToFloat01());
                            }
                            else if (lineParts[0] == "Pr")
                            {
                                _objectDetails.SetShinines(name, 1 - lineParts[1].ToFloat01());
                            }
                        }
                        else if (lineParts.Length == 4)
                        {
                            // Colour keywords need exactly three components; lines with any other
                            // count are ignored.
                            if (lineParts[0] == "Kd")
                            {
                                _objectDetails.SetDifuse(name, lineParts[1].ToFloat01(), lineParts[2].ToFloat01(),
                                    lineParts[3].ToFloat01());
                            }
                            else if (lineParts[0] == "Ks")
                            {
                                _objectDetails.SetSpecular(name, lineParts[1].ToFloat01(), lineParts[2].ToFloat01(),
                                    lineParts[3].ToFloat01());
                            }
                            else if (lineParts[0] == "Ke")
                            {
                                _objectDetails.SetEmissive(name, lineParts[1].ToFloat01(), lineParts[2].ToFloat01(),
                                    lineParts[3].ToFloat01());
                            }
                            else if (lineParts[0] == "Ka")
                            {
                                _objectDetails.SetAmbient(name, lineParts[1].ToFloat01(), lineParts[2].ToFloat01(),
                                    lineParts[3].ToFloat01());
                            }
                        }
                    }
                }
            }
        }
    }
}
