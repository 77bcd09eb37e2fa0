using System.Xml;
using System.Xml.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// This class handles the importing of animation files
// made with the animation tool exported as XML files

public class AnimFileReader
{
    /// <summary>
    /// Set only when the Framesets root carries a type attribute; it is true only for the exact
    /// value "Absolute", and any other value gives false.
    /// </summary>
    public bool Absolute { get; private set; }

    // The current animation layer
    private int AnimationLayer;

    // A collection of Framesets, each containing their respective animations
    private List<FrameSet> FrameSets;

    /// <summary>
    /// One Instance element, the node it drives and its frames. AnimationLayer is the index of the
    /// Frameset that held it.
    /// </summary>
    public struct Animation
    {
        public string Node;
        public List<Frame> Frames;
        public int AnimationLayer;
    }

    /// <summary>
    /// Twelve floats from a "location" attribute, filled in the order they appear there. The file's
    /// own comment says position and rotation, with no scale.
    /// </summary>
    public struct Frame
    {
        public int Num;
        public float M00, M01, M02,
                     M10, M11, M12,
                     M20, M21, M22,
                     M30, M31, M32;

    }

    /// <summary>
    /// Frameset name, taken from the element's first attribute, plus its Instance animations.
    /// </summary>
    public struct FrameSet
    {
        public string Name;
        public List<Animation> Animations;
    }

    // The method that reads the xml file
    public void ReadAnimFile(string file)
    {
        // Stores the data for each frame
        FrameSets = new List<FrameSet>();
        // Calling this again discards all framesets read by an earlier call.
        XmlDocument xmlDoc = new XmlDocument();

        //Loads the document
        xmlDoc.Load(file);

        // Goes through each xml node
        foreach (XmlNode node in xmlDoc.ChildNodes)
        {   
            // Only a root element named Framesets is read; any other top-level node, such as the
            // XML declaration, is skipped.
            ReadXMLRoot(node);
        }

        // Resets the animation layer
        AnimationLayer = 0;
    }

    // Reads the importan root nodes, mainly the Frameset Node
    private void ReadXMLRoot(XmlNode rootNode)
    {
        if (rootNode.Name == "Framesets")
        {
            // Checks if the animation is relative of absolute
            foreach (XmlAttribute type in rootNode.Attributes)
            {
                if (type.Name == "type")
                {
                    if (type.Value == "Absolute")
                        Absolute = true;
                    else
                        Absolute = false;
                }
            }


            // Reads the rest of the nodes
            foreach (XmlNode node in rootNode.ChildNodes)
            {
                // Children that are not Frameset elements are ignored without error.
                ReadXMLNode(node);
            }
        }
    }

    // Reads nodes with frameset tags
    private void ReadXMLNode(XmlNode node)
    {
        // The frameset nodes house animation nodes
        if (node.Name == "Frameset")
        {
            // The new frameset struct
            FrameSet fs;

            // Grab the value of the Frameset name
            fs.Name = node.Attributes[0].Value;

            // Initialise the animation list
            fs.Animations = new List<Animation>();

            // Add the frameset struct to the framesets list
            FrameSets.Add(fs);

            // Read the Framesets child nodes
            if (node.HasChildNodes)
            {
                // The struct is added to FrameSets before its children are read. This still works
                // because Animations is a shared List reference, so animations added later appear
                // in the stored copy.
                ReadFrameset(node, fs);
            }

            // Incrememnt the animation layer
            AnimationLayer++;
        }
    }

    /// <summary>
    /// Parent is a struct copy, but its Animations list is the same object held in FrameSets.
    /// </summary>
    private void ReadFrameset(XmlNode FramesetNode, FrameSet Parent)
    {
        // Will loop through each part of the frameset, grabbing
        // the animation instances
        foreach (XmlNode node in FramesetNode.ChildNodes)
        {
            // Each instance node contains an animation
            if (node.Name == "Instance")
            {
                // Grab the animations properties
                Animation animation;
                // The node name is the first attribute by position, not by name. An Instance with
                // no attributes throws here.
                animation.Node = node.Attributes[0].Value;
                animation.Frames = new List<Frame>();
                animation.AnimationLayer = AnimationLayer;

                // Sets the child and parent
                Parent.Animations.Add(animation);

                // Read the animations frame data
                if (node.HasChildNodes)
                {
                    // Runs after the Add; frames reach the stored animation through the shared
                    // Frames list.
                    ReadFrameData(node, animation);
                }
            }
        }
    }

    // Reads the animations frame data
    private void ReadFrameData(XmlNode InstanceNode, Animation Parent)
    {
        if (InstanceNode.HasChildNodes)
        {
            // Every child is treated as a frame, whatever its name. A child with no attributes
            // still adds a default frame with Num 0 and all zeros.
            foreach (XmlNode node in InstanceNode)
            {
                // Local frame
                Frame frame = default(Frame);

                // Loop over each attribute
                // num := frame number
                // location := pos and rotation does not contain scale
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case "num":
                            // int.Parse uses the current culture; int.Parse and float.Parse
                            // throw on malformed text.
                            frame.Num = int.Parse(attribute.Value);
                            break;
                        case "location":
                            // Fewer than 12 space-separated values throws
                            // IndexOutOfRangeException. Values beyond the twelfth are ignored.
                            string[] comp = attribute.Value.Split(' ');
                            frame.M00 = float.Parse(comp[0], CultureInfo.InvariantCulture);
                            frame.M01 = float.Parse(comp[1], CultureInfo.InvariantCulture);
                            frame.M02 = float.Parse(comp[2], CultureInfo.InvariantCulture);
                            frame.M10 = float.Parse(comp[3], CultureInfo.InvariantCulture);
                            frame.M11 = float.Parse(comp[4], CultureInfo.InvariantCulture);
                            frame.M12 = float.Parse(comp[5], CultureInfo.InvariantCulture);
                            frame.M20 = float.Parse(comp[6], CultureInfo.InvariantCulture);
                            frame.M21 = float.Parse(comp[7], CultureInfo.InvariantCulture);
                            frame.M22 = float.Parse(comp[8], CultureInfo.InvariantCulture);
                            frame.M30 = float.Parse(comp[9], CultureInfo.InvariantCulture);
                            frame.M31 = float.Parse(comp[10], CultureInfo.InvariantCulture);
                            frame.M32 = float.Parse(comp[11], CultureInfo.InvariantCulture);
                            break;
                    }
                }

                // Frames are kept in document order; Num is not used to sort them or to check for
                // duplicates.
                Parent.Frames.Add(frame);
            }
        }
    }

    // The animation node does exist
    public bool CheckAnimationExists(string node)
    {
        foreach (FrameSet f in FrameSets)
        {
            foreach (Animation animation in f.Animations)
            {
                if (animation.Node == node)
                    return true;
            }
        }

        // Throws if called before ReadAnimFile, because FrameSets is still null.
        return false;
    }

    // Grab's an animation based on it's name
    public Animation GetAnimation(string node)
    {
        foreach (FrameSet f in FrameSets)
        {
            foreach (Animation animation in f.Animations)
            {
                // Only the first match in file order is returned.
                if (animation.Node == node)
                    return animation;
            }
        }

        // If no animation is found
        return new Animation();
    }

    // Get all animations that match the node id
    public List<Animation> GetAnimations(string node)
    {
        // The animation container
        List<Animation> data = new List<Animation>();

        // Return all animations
        foreach (FrameSet f in FrameSets)
        {
            foreach (Animation animation in f.Animations)
            {
                if (animation.Node == node)
                {
                    data.Add(animation);
                    // Stops at the first match in this frameset. The returned list holds at most
                    // one entry per frameset, in layer order.
                    break; // There should only be one entry in a frameset
                }
            }
        }

        return data;
    }

    public int GetFrameSetsCount()
    {
        return FrameSets.Count;
    }
}
