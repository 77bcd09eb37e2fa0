/*
 * Keeps a running record of the changes made to a shared layout, so that the whole state can be
 * replayed to a client as one byte array. Each Perform*Action overload decodes an action id and
 * updates one or more collections keyed by instance id. A removal also prunes records that hang
 * off the removed instance. GetState walks every collection and writes a tagged binary stream,
 * with one tag byte before each record, and ClearState puts every field back to its starting
 * value. Actions are applied in arrival order, so later adds, moves and removals overwrite or
 * cancel earlier ones before anything is serialised.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;

class NetworkedServerLayout : XRServer.BaseNetworkedBehaviour
{
    /// <summary>
    /// Removed instance ids, mapped to the flag passed with the removal. An id lands here only when
    /// it is not found in the added, scenery, sub-component or poseable records (see
    /// PerformIntBoolAction).
    /// </summary>
    readonly Dictionary<int, bool> _deleted = new Dictionary<int, bool>();
    /// <summary>
    /// Instances added this session, each with the Guid from its add action, whether it is a
    /// component, and any extra experience Guids.
    /// </summary>
    readonly Dictionary<int, AddData> _added = new Dictionary<int, AddData>();
    /// <summary>
    /// Scenery instances keyed by their own instance id. iValue holds the instance they hang off,
    /// which lets a removal of that parent drop them too.
    /// </summary>
    readonly Dictionary<int, TextIntData> _scenery = new Dictionary<int, TextIntData>();
    /// <summary>
    /// Sub-component instances, keyed and linked to their parent exactly as _scenery is.
    /// </summary>
    readonly Dictionary<int, TextIntData> _subcomp = new Dictionary<int, TextIntData>();
    readonly Dictionary<int, PointCloudData> _pointClouds = new Dictionary<int, PointCloudData>();
    readonly Dictionary<int, SliceData> _sliceComponents = new Dictionary<int, SliceData>();
    /// <summary>
    /// A lock removes the id from _unlocked and an unlock removes it from _locked, so each action
    /// moves the id from one list to the other.
    /// </summary>
    readonly List<int> _locked = new List<int>();
    readonly List<int> _unlocked = new List<int>();
    /// <summary>
    /// Latest transform vectors per instance. A new TransformComponent replaces the stored array,
    /// and removing the instance deletes it.
    /// </summary>
    readonly Dictionary<int, Vector3[]> _transformed = new Dictionary<int, Vector3[]>();
    /// <summary>
    /// Bounds per instance. A zero vector removes the entry instead of being stored.
    /// </summary>
    readonly Dictionary<int, Vector3> _missingCompBounds = new Dictionary<int, Vector3>();
    /// <summary>
    /// Node name strings ungrouped under each instance id, kept in the order they arrived.
    /// </summary>
    readonly Dictionary<int, List<string>> _ungroupedCompNodes = new Dictionary<int, List<string>>();
    readonly Dictionary<int, string> _poseableCompLoad = new Dictionary<int, string>();
    readonly Dictionary<int, int> _poseablePoses = new Dictionary<int, int>();
    /// <summary>
    /// A list rather than a dictionary because one id can own several sealer lines, each appended
    /// in order.
    /// </summary>
    readonly List<KeyValuePair<int, Vector3[]>> _sealerGunLine = new List<KeyValuePair<int, Vector3[]>>();
    XRServer.LayoutSaveInfo _lastLayoutSaveInfo;
    /// <summary>
    /// Key is the flag from ChecklistLoad and Value is its id string. This pair is written on every
    /// GetState call, so clients receive false and the Guid.Empty text when no checklist has been
    /// loaded.
    /// </summary>
    KeyValuePair<bool, string> _checklistToLoad = new KeyValuePair<bool, string>(false, System.Guid.Empty.ToString());
    /// <summary>
    /// The outer key is a model ref and the inner key a step index. The value is the latest text
    /// sent for that step.
    /// </summary>
    Dictionary<int, Dictionary<int, string>> _checklistModifications = new Dictionary<int, Dictionary<int, string>>();
    /// <summary>
    /// -1 means no step has been chosen. Both ClearState and ChecklistLoad reset it to -1.
    /// </summary>
    int _checklistCurrentStep = -1;
    /// <summary>
    /// Group id mapped to its member instance ids and the colour given when the group was created.
    /// </summary>
    readonly Dictionary<int, GroupedCollection> _groupedComponents = new Dictionary<int, GroupedCollection>();
    /// <summary>
    /// Container vectors. GetState writes them only while _tableView is true.
    /// </summary>
    Vector3[] _container;
    bool _tableView;
    /// <summary>
    /// Set by the project action even when its id text is empty, so GetState still emits the
    /// project record.
    /// </summary>
    bool _cintooProjectSet;
    string _cintooProjectID = string.Empty;

    struct AddData
    {
        public System.Guid id;
        public bool isComponent;
        /// <summary>
        /// The string-array add fills this list, and the plain add leaves it empty. It is never
        /// null, which GetState relies on when it reads Count.
        /// </summary>
        public List<System.Guid> additiveExperiences;
    }

    struct GroupedCollection
    {
        public List<int> components;
        /// <summary>
        /// Taken from the action that created the group. Later members joining do not change it.
        /// </summary>
        public Vector3 colour;
    }

    struct SliceData
    {
        public System.Guid outputId;
        public System.Guid baseModelId;
        public bool isComponent;
    }

    struct PointCloudData
    {
        public System.Guid id;
        /// <summary>
        /// GetState writes this as a 16-bit value.
        /// </summary>
        public int readOneInEvery;
    }
    struct TextIntData
    {
        public string text;
        public int iValue;
    }

    /// <summary>
    /// Returns every field to its construction value, so a new session starts from an empty layout
    /// with no checklist step selected.
    /// </summary>
    public override void ClearState() {
        _tableView = false;
        _container = null;
        _deleted.Clear();
        _added.Clear();
        _missingCompBounds.Clear();
        _ungroupedCompNodes.Clear();
        _scenery.Clear();
        _subcomp.Clear();
        _poseableCompLoad.Clear();
        _transformed.Clear();
        _locked.Clear();
        _unlocked.Clear();
        _poseablePoses.Clear();
        _checklistToLoad = new KeyValuePair<bool, string>(false, System.Guid.Empty.ToString());
        _checklistCurrentStep = -1;
        _checklistModifications.Clear();
        _groupedComponents.Clear();
        _sealerGunLine.Clear();
        _pointClouds.Clear();
        _sliceComponents.Clear();
        _lastLayoutSaveInfo = null;
        _cintooProjectSet = false;
        _cintooProjectID = string.Empty;
    }

    /// <summary>
    /// Each record is a tag byte followed by its fields. Ids are written as 16-bit shorts, Guids as
    /// 16 bytes, vectors as three floats, and strings are length-prefixed by BinaryWriter. Ids must
    /// fit in -32768..32767 to survive the cast. Vector arrays carry no count, so a reader must
    /// know their length some other way.
    /// </summary>
    public override byte[] GetState()
    {
        if (MainNS.Instance.IsVerbose) System.Console.WriteLine("LayoutServerExperience:GetState() [del={0}, add={1}, scn={2}, sub={3}, tr={4}, loc={5}, unl={6}, sgl={7}]", _deleted.Count, _added.Count, _scenery.Count, _subcomp.Count, _transformed.Count, _locked.Count, _unlocked.Count, _sealerGunLine.Count);
        byte[] state = null;
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(ms))
        {
            // Tag 0 and the container record (tag 8) are written only while table view is on. With
            // it off, neither appears.
            if (_tableView)
            {
                writer.Write((byte)0);
                writer.Write(_tableView);
                if (_container != null)
                {
                    writer.Write((byte)8);
                    writer.Write((short)0); //empty net id
                    foreach (Vector3 item in _container)
                    {
                        writer.Write(item.x);
                        writer.Write(item.y);
                        writer.Write(item.z);
                    }
                }
            }
            foreach (KeyValuePair<int, bool> d in _deleted)
            {
                writer.Write((byte)2);
                writer.Write((short)d.Key);
                writer.Write(d.Value);
            }
            // Tag 1 record: instance id, Guid, component flag, then a short count followed by that
            // many 16-byte Guids. With no extra Guids, only the zero count is written.
            foreach (KeyValuePair<int, AddData> add in _added)
            {
                writer.Write((byte)1);
                writer.Write((short)add.Key);
                writer.Write(add.Value.id.ToByteArray());
                writer.Write(add.Value.isComponent);
                writer.Write((short)add.Value.additiveExperiences.Count);
                if (add.Value.additiveExperiences.Count > 0)
                {
                    for (int i = 0; i < add.Value.additiveExperiences.Count; i++)
                    {
                        writer.Write(add.Value.additiveExperiences[i].ToByteArray());
                    }
                }
            }
            foreach (KeyValuePair<int, Vector3> mcbs in _missingCompBounds)
            {
                writer.Write((byte)10);
                writer.Write((short)mcbs.Key);
                writer.Write(mcbs.Value.x);
                writer.Write(mcbs.Value.y);
                writer.Write(mcbs.Value.z);
            }
            foreach(KeyValuePair<int, SliceData> slice in _sliceComponents)
            {
                writer.Write((byte)26);
                writer.Write((short)slice.Key);
                writer.Write(slice.Value.isComponent);
                writer.Write(slice.Value.outputId.ToByteArray());
                writer.Write(slice.Value.baseModelId.ToByteArray());
            }
            foreach (KeyValuePair<int, List<string>> ungroup in _ungroupedCompNodes)
            {
                writer.Write((byte)11);
                writer.Write((short)ungroup.Key);
                writer.Write((short)ungroup.Value.Count);
                foreach (string s in ungroup.Value)
                    writer.Write(s);
            }
            // Scenery and sub-component records write the parent value before the instance id,
            // which is the reverse of the dictionary's key/value order.
            foreach (KeyValuePair<int, TextIntData> s in _scenery)
            {
                writer.Write((byte)4);
                writer.Write((short)s.Value.iValue);
                writer.Write((short)s.Key);
                writer.Write(s.Value.text);
            }
            foreach (KeyValuePair<int, TextIntData> s in _subcomp)
            {
                writer.Write((byte)7);
                writer.Write((short)s.Value.iValue);
                writer.Write((short)s.Key);
                writer.Write(s.Value.text);
            }

            foreach (KeyValuePair<int, string> spc in _poseableCompLoad)
            {
                writer.Write((byte)13);
                writer.Write((short)spc.Key);
                writer.Write(spc.Value);
            }
            // Each transformed instance gets one tag 3 record with all its vectors written back to
            // back.
            foreach (KeyValuePair<int, Vector3[]> t in _transformed)
            {
                writer.Write((byte)3);
                writer.Write((short)t.Key);
                foreach (Vector3 item in t.Value)
                {
                    writer.Write(item.x);
                    writer.Write(item.y);
                    writer.Write(item.z);
                }
            }
            // One tag 5 or tag 6 record per list entry, so an id that appears twice in a list is
            // written twice.
            foreach (int l in _locked)
            {
                writer.Write((byte)5);
                writer.Write((short)l);
            }
            foreach (int l in _unlocked)
            {
                writer.Write((byte)6);
                writer.Write((short)l);
            }
            foreach(KeyValuePair<int, int> p in _poseablePoses)
            {
                // pose/revision id
                writer.Write((byte)14);
                writer.Write((short)p.Key);
                // The pose value is written as a full int, not a short like the key.
                writer.Write(p.Value);
            }
            // Checklist records (tags 15 and 16) are written on every call, even when nothing has
            // been loaded.
            writer.Write((byte)15);
            writer.Write(_checklistToLoad.Key);
            writer.Write(_checklistToLoad.Value);
            writer.Write((byte)16);
            writer.Write((short)_checklistCurrentStep);
            // Flattens the nested dictionary into one tag 17 record per modified step: model ref,
            // step index, then the text.
            foreach (KeyValuePair<int, Dictionary<int, string>> kvp in _checklistModifications)
            {
                foreach (KeyValuePair<int, string> kvp2 in kvp.Value)
                {
                    writer.Write((byte)17); // type
                    writer.Write((short)kvp.Key);
                    writer.Write((short)kvp2.Key);
                    writer.Write(kvp2.Value);
                }
            }
            // Groups are flattened to one tag 18 record per member, and the group colour is
            // repeated in each. A group whose member list has become empty writes nothing.
            foreach (KeyValuePair<int, GroupedCollection> kvp in _groupedComponents)
            {
                foreach (int comp in kvp.Value.components)
                {
                    writer.Write((byte)18);
                    writer.Write((short)comp);
                    writer.Write((short)kvp.Key);

                    writer.Write(kvp.Value.colour.x);
                    writer.Write(kvp.Value.colour.y);
                    writer.Write(kvp.Value.colour.z);
                }
            }
            // One tag 19 record per line. The same id can appear in several records.
            foreach(KeyValuePair<int, Vector3[]> kvp in _sealerGunLine)
            {
                writer.Write((byte)19);
                writer.Write((short)kvp.Key);
                for (int i = 0; i < kvp.Value.Length; i++)
                {
                    writer.Write(kvp.Value[i].x);
                    writer.Write(kvp.Value[i].y);
                    writer.Write(kvp.Value[i].z);
                }
            }
            foreach (KeyValuePair<int, PointCloudData> kvp in _pointClouds)
            {
                writer.Write((byte)23);
                writer.Write((short)kvp.Key);
                writer.Write(kvp.Value.id.ToByteArray());
                writer.Write((short)kvp.Value.readOneInEvery);
            }

            // Tag 21 record. The modification time is formatted as a 24-hour string with no time
            // zone.
            if (_lastLayoutSaveInfo != null)
            {
                writer.Write((byte)21);
                writer.Write(_lastLayoutSaveInfo.ExperienceName);
                writer.Write(_lastLayoutSaveInfo.ExperienceID.ToString());
                writer.Write(_lastLayoutSaveInfo.LastModificationTime.ToString("yyyy-MM-dd HH:mm:ss"));
                writer.Write(_lastLayoutSaveInfo.HasBeenSaved);
            }

            // Written once the project action has run, even if the id it set is empty.
            if (_cintooProjectSet || !string.IsNullOrEmpty(_cintooProjectID))
            {
                writer.Write((byte)25);
                writer.Write(_cintooProjectID);
            }

            writer.Flush();
            // ToArray copies the buffer into the returned array before the using blocks dispose
            // the stream.
            state = ms.ToArray();

        }
        if (MainNS.Instance.IsVerbose)
            System.Console.WriteLine("LayoutServerExperience:GetState() -> {0}", state != null ? state.Length.ToString() : "null");
        return state;
    }

	/// <summary>
	/// Handles actions whose arguments are of mixed types. Each case reads fixed array slots, so
	/// the sender must fill them in exactly that order.
	/// </summary>
	public override void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s)
	{
        switch ((XRServer.LayoutAction)actionId)
		{
            case XRServer.LayoutAction.LayoutSaveInfo:
                string uName = strings[0];
                bool lastLoadedSaved = bools[0];
                // If either the Guid or the date fails to parse, the action is dropped and any
                // earlier save info stays in place.
                if (!System.Guid.TryParse(strings[1], out System.Guid uID) || !System.DateTime.TryParse(strings[2], out System.DateTime lastModTime))
                    break;
                _lastLayoutSaveInfo = new XRServer.LayoutSaveInfo(uName, uID, lastModTime, lastLoadedSaved);
                UnityEngine.Debug.Log("In PerformAnyAction, with type LayoutSaveInfo, " + _lastLayoutSaveInfo.GetInfoString());
                break;
            case XRServer.LayoutAction.AddPointCloud:
                // add point cloud for this modelRef with id prams
                int pointCloudModelRef = ints[0];
                PointCloudData pointCloudData = new PointCloudData();
                // The Guid constructor throws on malformed text, unlike the TryParse calls in the
                // save-info case.
                pointCloudData.id = new System.Guid(strings[0]);
                pointCloudData.readOneInEvery = ints[1];
                // Dictionary.Add throws if this model ref already has a point cloud, so a
                // RemovePointCloud for it must come first.
                _pointClouds.Add(pointCloudModelRef, pointCloudData);
                break;
            case XRServer.LayoutAction.RemovePointCloud:
                int removePointCloudModelRef = ints[0];
                if (_pointClouds.ContainsKey(removePointCloudModelRef))
                {
                    _pointClouds.Remove(removePointCloudModelRef);
                }
                break;
            case XRServer.LayoutAction.AddSliceComponent:
                int sliceModelRef = ints[0];
                SliceData sliceData = new SliceData();
                sliceData.outputId = new System.Guid(strings[0]);
                sliceData.baseModelId = new System.Guid(strings[1]);
                sliceData.isComponent = bools[0];
                _sliceComponents.Add(sliceModelRef, sliceData);
                break;
            // These two ids do nothing in this overload. Their state is changed by
            // PerformIntAction and PerformIntStringAction.
            case XRServer.LayoutAction.EraseSealerLine:
                break;
            case XRServer.LayoutAction.SetCintooProject:
                break;
        }
	}

	//All implement the function from Net, and call it
	public override void PerformBoolAction(int modelRef, int actionId, bool value)
    {
        // Turning table view either on or off drops the stored container, so a container sent
        // earlier is not replayed after a toggle.
        if (actionId == (int)XRServer.LayoutAction.ToggleTableView)
        {
            _tableView = value;
            _container = null;
        }
    }

    public override void PerformIntAction(int modelRef, int actionId, int value)
    {
        switch ((XRServer.LayoutAction)actionId)
        {
            // Example: lock 4 after unlock 4 moves 4 from _unlocked to _locked. List.Remove takes
            // out only the first match, and locking 4 twice adds it to _locked twice.
            case XRServer.LayoutAction.LockComponent:
                if (_unlocked.Contains(value))
                    _unlocked.Remove(value);
                _locked.Add(value);
                break;
            case XRServer.LayoutAction.UnlockComponent:
                if (_locked.Contains(value))
                    _locked.Remove(value);
                _unlocked.Add(value);
                break;
            case XRServer.LayoutAction.ChecklistStepChange:
                _checklistCurrentStep = value;
                break;
            // Removes every sealer line for every id.
            case XRServer.LayoutAction.EraseSealerLines:
                _sealerGunLine.Clear();
                break;
            case XRServer.LayoutAction.EraseSealerLine:
                // Matches are collected first because removing from _sealerGunLine inside its own
                // foreach would throw. Every line with this id is removed.
                List<KeyValuePair<int, Vector3[]>> temp = new List<KeyValuePair<int, Vector3[]>>();
                foreach (var kvp in _sealerGunLine)
                {
                    if (kvp.Key == value)
                        temp.Add(kvp);
                        
                }
                foreach (var t in temp)
                    _sealerGunLine.Remove(t);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Only RemoveComponent is handled. An instance found in the added, scenery, sub-component or
    /// poseable records is simply forgotten, together with its pose. An instance found in none of
    /// them is recorded in _deleted with bValue. In both cases its ungroup data and transform are
    /// dropped.
    /// </summary>
    public override void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue)
    {
        if (actionId == (int)XRServer.LayoutAction.RemoveComponent)
        {
            if (_added.ContainsKey(iValue)) _added.Remove(iValue);
            else if (_scenery.ContainsKey(iValue)) _scenery.Remove(iValue);
            else if (_subcomp.ContainsKey(iValue)) _subcomp.Remove(iValue);
            else if (_poseableCompLoad.ContainsKey(iValue))
            {
                _poseableCompLoad.Remove(iValue); // No need to store the delete, as it will never be re-saved, just remove if exists
                if (_poseablePoses.ContainsKey(iValue))
                    _poseablePoses.Remove(iValue);
            }
            else _deleted.Add(iValue, bValue);
            if (_ungroupedCompNodes.ContainsKey(iValue))
                _ungroupedCompNodes.Remove(iValue);
            if (_transformed.ContainsKey(iValue)) _transformed.Remove(iValue);

            // Then removes children: scenery and sub-components whose parent value equals iValue.
            // Example: removing 5 while scenery holds {9: parent 5} deletes entry 9 and any
            // transform for 9. Only one level is followed, so children of 9 remain.
            List<int> removeItems = new List<int>();
            foreach (KeyValuePair<int, TextIntData> kvp in _scenery)
            {
                if (kvp.Value.iValue == iValue) removeItems.Add(kvp.Key);
            }
            foreach (KeyValuePair<int, TextIntData> kvp in _subcomp)
            {
                if (kvp.Value.iValue == iValue) removeItems.Add(kvp.Key);
            }
            foreach (int key in removeItems)
                RemoveChildInstance(key);
        }

    }

    public override void PerformIntBoolStringAction(int modelRef, int actionId, int iValue, bool bValue, string text)
    {
        if (actionId == (int)XRServer.LayoutAction.AddComponent)
        {
            // The single-string add creates an empty extra-Guid list so GetState can write a zero
            // count. A repeated iValue throws from Dictionary.Add.
            _added.Add(iValue, new AddData() { id = new System.Guid(text), isComponent = bValue, additiveExperiences = new List<System.Guid>() });
        }
    }

    public override void PerformIntBoolStringStringArrayAction(int modelRef, int actionId, int iValue, bool bValue, string text, string[] texts)
    {
        if (actionId == (int)XRServer.LayoutAction.AddComponent)
        {
            List<System.Guid> addedGuids = new List<System.Guid>();
            // Every string in texts must parse as a Guid; otherwise the constructor throws before
            // anything is added.
            foreach (string guid in texts)
                addedGuids.Add(new System.Guid(guid));
            _added.Add(iValue, new AddData() { id = new System.Guid(text), isComponent = bValue, additiveExperiences = addedGuids });
            
        }
    }

    public override void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string text)
    {
        XRServer.LayoutAction correctedAction = (XRServer.LayoutAction)actionId;

        switch (correctedAction)
        {
            // iValue1 is the parent instance and iValue2 the new instance id. A duplicate id is
            // logged and ignored, which keeps the first entry.
            case XRServer.LayoutAction.AddSceneryComponent:
                if (!_scenery.ContainsKey(iValue2))
                {
                    _scenery.Add(iValue2, new TextIntData() { text = text, iValue = iValue1 });
                }
                else
                    System.Console.WriteLine("Warning: LayoutServerExperience:PerformIntIntTextAction() - duplicate scenery instance: " + iValue2);
                break;
            case XRServer.LayoutAction.AddSubComponent:
                if (!_subcomp.ContainsKey(iValue2))
                {
                    _subcomp.Add(iValue2, new TextIntData() { text = text, iValue = iValue1 });
                }
                else
                    System.Console.WriteLine("Warning: LayoutServerExperience:PerformIntIntTextAction() - duplicate sub-component instance: " + iValue2);
                break;
            case XRServer.LayoutAction.ChecklistStepModify:
                // Example: modifying (model 3, step 2, "a") and then (3, 2, "b") leaves only "b"
                // for step 2 of model 3.
                int modelRefSC = iValue1;
                int stepIndexSC = iValue2;
                if (!_checklistModifications.ContainsKey(modelRefSC))
                {
                    _checklistModifications.Add(modelRefSC, new Dictionary<int, string>());
                }
                if (_checklistModifications[modelRefSC].ContainsKey(stepIndexSC))
                    _checklistModifications[modelRefSC][stepIndexSC] = text;
                else
                    _checklistModifications[modelRefSC].Add(stepIndexSC, text);
                break;
        }
    }

    public override void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors)
    {
        // Upsert, so only the most recent vectors for an instance are replayed.
        if (actionId == (int)XRServer.LayoutAction.TransformComponent)
        {
            if (_transformed.ContainsKey(value))
                _transformed[value] = vectors;
            else
                _transformed.Add(value, vectors);
        }
        else if (actionId == (int)XRServer.LayoutAction.TransformComponentContainer)
        {
            // Stored even when table view is off, but GetState writes it only while table view is
            // on, and a toggle clears it.
            _container = vectors;
        }
        else if (actionId == (int)XRServer.LayoutAction.SealerGunLine)
        {
            // Appended rather than upserted, so one id can accumulate several lines.
            _sealerGunLine.Add(new KeyValuePair<int, Vector3[]>(value, vectors));
        }
    }

    public override void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue)
    {
        if (actionId == (int)XRServer.LayoutAction.MissingComponentBounds)
        {
            // Unity's Vector3 == is approximate, so a vector within about 1e-5 of zero also counts
            // as a removal.
            bool removeIndex = vectorValue == Vector3.zero;

            if (_missingCompBounds.ContainsKey(value))
            {
                if (removeIndex)
                    _missingCompBounds.Remove(value);
                else
                    _missingCompBounds[value] = vectorValue;
            }
            else
            {
                // Zero bounds for an id with no stored bounds do nothing.
                if (!removeIndex)
                    _missingCompBounds.Add(value, vectorValue);
            }
        }
    }
    public override void PerformIntStringAction(int modelRef, int actionId, int value, string text)
    {
        switch ((XRServer.LayoutAction)actionId)
        {
            // Each call appends a node name. The same name can be appended more than once.
            case XRServer.LayoutAction.UngroupComponent:
                if (_ungroupedCompNodes.ContainsKey(value))
                {
                    _ungroupedCompNodes[value].Add(text);
                }
                else
                {
                    _ungroupedCompNodes.Add(value, new List<string>() { text });
                }
                break;
            // Undo removes one occurrence of the name and drops the id once its list is empty, so
            // GetState never writes a zero-count ungroup record.
            case XRServer.LayoutAction.UngroupComponentUndo:
                if (_ungroupedCompNodes.ContainsKey(value) && _ungroupedCompNodes[value].Contains(text))
                {
                    _ungroupedCompNodes[value].Remove(text);
                    if (_ungroupedCompNodes[value].Count < 1)
                    {
                        _ungroupedCompNodes.Remove(value);
                    }
                }
                break;
            // Upsert: the most recent text for an instance replaces the earlier one.
            case XRServer.LayoutAction.AddPoseableComponent:
                if (_poseableCompLoad.ContainsKey(value))
                {
                    _poseableCompLoad[value] = text;
                }
                else
                {
                    _poseableCompLoad.Add(value, text);
                }
                break;
            case XRServer.LayoutAction.SetCintooProject:
                _cintooProjectSet = true;
                _cintooProjectID = text;
                break;
        }
    }
        

    /// <summary>
    /// Upserts the current pose per instance, so only the latest pose is replayed as a tag 14
    /// record.
    /// </summary>
    public override void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2)
    {
        if (actionId == (int)XRServer.LayoutAction.ChangePoseablePose)
        {
            if (_poseablePoses.ContainsKey(iValue1))
            {
                _poseablePoses[iValue1] = iValue2;
            }
            else
            {
                _poseablePoses.Add(iValue1, iValue2);
            }
        }
    }

    /// <summary>
    /// Loading a checklist starts it fresh: earlier step edits are discarded and no step is
    /// selected.
    /// </summary>
    public override void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue)
    {
        if (actionId == (int)XRServer.LayoutAction.ChecklistLoad)
        {
            // New checklist experience loaded
            _checklistToLoad = new KeyValuePair<bool, string>(bValue, sValue);
            _checklistModifications?.Clear();
            _checklistCurrentStep = -1;
        }
    }

    public override void PerformIntIntVectorAction(int modelRef, int actionId, int iValue1, int iValue2, Vector3 vectorValue)
    {
        // iValue1 is the instance and iValue2 is either the target group id or -1 to ungroup.
        if (actionId == (int)XRServer.LayoutAction.GroupingComponent)
        {
            // index 1 - is model ref
            // 2nd is -1 if ungroup else group id 

            //IF -1, find in all groups
            if (iValue2 == -1)
            {
                // Ungrouping removes the instance from the first group that contains it and
                // returns. The group entry stays even if its list becomes empty.
                foreach (KeyValuePair<int, GroupedCollection> kvp in _groupedComponents)
                {
                    if (kvp.Value.components.Contains(iValue1))
                    {
                        kvp.Value.components.Remove(iValue1);
                        return;
                    }
                }
            }
            else
            {
                // find in all groups which is not the group
                foreach (KeyValuePair<int, GroupedCollection> kvp in _groupedComponents)
                {
                    // Example: with instance 7 in group 2, grouping it into 3 takes 7 out of group
                    // 2 and then appends it to group 3.
                    if (kvp.Value.components.Contains(iValue1))
                    {
                        kvp.Value.components.Remove(iValue1);
                        break;
                    }
                }

                //Can just append, as instance ids always new
                if (_groupedComponents.ContainsKey(iValue2))
                    _groupedComponents[iValue2].components.Add(iValue1);
                else
                {
                    // vectorValue becomes the colour only when the group is created. Joining an
                    // existing group ignores it.
                    _groupedComponents.Add(iValue2, new GroupedCollection()
                    {
                        components = new List<int>() { iValue1 },
                        colour = vectorValue
                    });
                }
            }
        }
    }
    /// <summary>
    /// Removes one child instance from scenery or sub-components, plus its transform. It does not
    /// look for children of that child.
    /// </summary>
    void RemoveChildInstance(int instance)
    {
        if (_scenery.ContainsKey(instance)) _scenery.Remove(instance);
        else if (_subcomp.ContainsKey(instance)) _subcomp.Remove(instance);

        if (_transformed.ContainsKey(instance))
            _transformed.Remove(instance);
    }


    /// <summary>
    /// Unity lifecycle hooks, used here only for verbose logging.
    /// </summary>
    void Awake()
    {
        if (MainNS.Instance.IsVerbose)
            System.Console.WriteLine("NetworkedServerLayout:Awake()");
    }
     
    void OnDestroy()
    {
        if (MainNS.Instance.IsVerbose)
            System.Console.WriteLine("NetworkedServerLayout:OnDestroy()");
    }
}
