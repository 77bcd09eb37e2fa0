/*
 * Shows a loaded binary assembly in a two-pane window: the left tree lists the assembly's
 * contents, and the right text box prints counts and extents. All data comes from the reader
 * passed to the constructor, and it is read when the form loads. Loading builds three groups under
 * one root node. The first is a recursive walk of the hierarchy from the root object, the second a
 * flat list of objects with their child instance keys, and the third a flat list of instances with
 * their fields. It then fills the statistics pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ManagedZalnoMex
{
	public partial class BinInspector : Form
	{
		/// <summary>
		/// Held from construction and read by every handler; nothing in the form replaces it.
		/// </summary>
		DrBinaryReader dbr;
		public BinInspector(DrBinaryReader _dbr)
		{
			dbr = _dbr;
			InitializeComponent();
		}

		private void BinInspector_Load(object sender, EventArgs e)
		{
            var instances = dbr.Assy.Instances;
            string rootName = dbr.Assy.RootName;

            // The hierarchy walk starts from the object named by RootName, looked up in the same
            // Objects map that the flat list below iterates.
            ValneLia.ObjectDefinition rootObject = dbr.Assy.Objects[rootName];


            // A single placeholder node holds all three groups, so the tree gets one top-level
            // entry.
            TreeNode RootInfos = new TreeNode("---");

            TreeNode RootTreeNode = RootInfos.Nodes.Add("Root Obj" + rootName);
            RootTreeNode.BackColor = System.Drawing.Color.AliceBlue;
            // Fills the root node with the whole hierarchy through processObj and processInst
            // before the flat lists are added.
            processObj(rootObject, RootTreeNode);

            // The count is appended with no separator, so 12 objects gives the label "--Assembly
            // Objects--12".
            TreeNode AssyObjsNodes = RootInfos.Nodes.Add("--Assembly Objects--" + dbr.Assy.Objects.Count.ToString());
            foreach (var obj in dbr.Assy.Objects)
            {
                TreeNode objnode = new TreeNode("Key: " + obj.Key);

                AssyObjsNodes.Nodes.Add(objnode);
                var objValue = obj.Value;
                // The first child of each object node is its child count, followed by one node per
                // child instance key.
                objnode.Nodes.Add("Count: " + objValue.Children.Count().ToString());
                foreach (var c in objValue.Children)
                {
                    TreeNode objchinst = new TreeNode("Child Instance: " + c);
                    objnode.Nodes.Add(objchinst);
                }
            }

            TreeNode AssyInstsNodes =RootInfos.Nodes.Add("--Assembly Instances--: " + dbr.Assy.Instances.Count.ToString());
            foreach (var dInst in dbr.Assy.Instances)
            {
                TreeNode instNode = new TreeNode("Key: " + dInst.Key);

                AssyInstsNodes.Nodes.Add(instNode);
                instNode.Nodes.Add("Object Name: " + dInst.Value.ObjectName);
                instNode.Nodes.Add("Scale: " + dInst.Value.Scale.ToString());
                instNode.Nodes.Add("Scales: " + dInst.Value.Scales.ToString());
                instNode.Nodes.Add("Position: " + dInst.Value.Position.ToString());
                instNode.Nodes.Add("y: " + dInst.Value._y.ToString());
                instNode.Nodes.Add("z: " + dInst.Value._z.ToString());
            }

            // The tree is attached only after it is fully built.
            treeView1.Nodes.Add(RootInfos);
            display_stats();
        }

        private void display_stats()
        {
            string stats = "";
            // Indices 0–2 are seeded with float.MaxValue for the minimum x, y, z, and 3–5 with
            // float.MinValue (the most negative float) for the maximums, in the order the print
            // lines below read them back.
            List<float> extents = new List<float> { float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
            float unitsInMm = 1.0f;
            

          // unitsInMm starts at 1 and is passed by reference, but it is not read afterwards here;
          // only extents feeds the display.
          dbr.CalculateExtents(ref unitsInMm, ref extents);
			
            stats += " Instances: " + dbr.Assy.Instances.Count().ToString() + "\n";
            stats += " Objects:   " + dbr.Assy.Objects.Count().ToString() + "\n";
            // Objects and models are counted separately; processInst treats an object as
            // model-backed only when the detail manager has a model under the same name.
            stats += " Models:    " + dbr.Details._models.Count().ToString() + "\n\n";

            stats += " Extents\n";
            stats += "\tmin: " + extents[0].ToString() + "\t" + extents[1].ToString() + "\t" + extents[2].ToString() + "\n";
            stats += "\tmax: " + extents[3].ToString() + "\t" + extents[4].ToString() + "\t" + extents[5].ToString() + "\n";

            richTextBox1.Text = stats;
        }

        /// <summary>
        /// processObj and processInst call each other to walk depth first: object, then one "Inst:"
        /// node per child key, then that instance's object, then its children, and so on.
        /// </summary>
        private void processObj(ValneLia.ObjectDefinition obj, TreeNode parent_node)
        {
            foreach(var c in obj.Children)
            {
                ValneLia.InstanceDefinition i = dbr.Assy.Instances[c];
                TreeNode childNode = new TreeNode("Inst:" + c);
                parent_node.Nodes.Add(childNode);
                processInst(i, childNode);
            }
		}

        private void processInst(ValneLia.InstanceDefinition instance, TreeNode parent_node)
        {
            string objName = instance.ObjectName;
            // Looked up before the branch because both branches recurse into the same definition;
            // only the label and colour differ (pink for model-backed, blue otherwise).
            var objDef = dbr.Assy.Objects[objName];
            if (dbr.Details.HasModel(objName))
            {
                // Only the first model object's name is shown, so the model must contain at least
                // one object.
                var m = dbr.Details._models[objName].Objects[0];
                TreeNode childNode = new TreeNode("Model:" + objName + ": ModelDataName -> " + m.Name);
                childNode.BackColor = System.Drawing.Color.LightPink;
                parent_node.Nodes.Add(childNode);
                processObj(objDef, childNode);
            }
            else
            {
                TreeNode childNode = new TreeNode("Obj:" + objName);
                childNode.BackColor = System.Drawing.Color.LightBlue;
                parent_node.Nodes.Add(childNode);
                processObj(objDef, childNode);
            }
        }

        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Takes everything after the first two characters of the node text as the key and
            // picks the dictionary by a two-character prefix.
            string itemtype = e.Node.Text;
            string itemkey = itemtype.Substring(2);
            if (itemtype.StartsWith("M:"))
            {
            }
            else if (itemtype.StartsWith("O:"))
            {
                var o = dbr.Assy.Objects[itemkey];
            }
            else if (itemtype.StartsWith("I:"))
            {
                var i = dbr.Assy.Instances[itemkey];
            }
        }
			
        private void print_obj(ValneLia.ObjectDefinition obj)
        {

        }
        private void print_inst(ValneLia.InstanceDefinition instance)
        {
            instance.GetTransform();
        }
        private void print_mod()
        {

        }
	}
}
