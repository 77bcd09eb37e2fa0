using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sets this object's transform from stored per-frame position, Euler rotation and scale.
/// </summary>
public class AnimationScript : MonoBehaviour
{
    // Stores a list of frame data for this animation
    private List<Frame> AnimationFrames = new List<Frame>();

    // Used to store each frames data while being imported
    public struct Frame
    {
        public Vector3 FramePosition;
        public Vector3 FrameRotation;
        public Vector3 FrameScale;

        public Vector3 FBXFrameRotation; // Used for FBX export
    }

    #region Public
    //
    // Changes the current animations frame data
    //
    public void SetAnimationData(List<Frame> animationFrames)
    {
        // The caller's list is kept by reference, not copied, so later changes to it show up here.
        AnimationFrames = animationFrames;
    }

    public void SetAnimationData(AnimFileReader.Animation animation)
    {
        foreach (AnimFileReader.Frame frame in animation.Frames)
        {
            Frame mainframe = default(Frame);

            AnimationFrames.Add(mainframe);
        }
    }

    //
    // Runs the specified frame of the animation
    //
    public void PlayFrame(int frame, bool relative)
    {
        if (relative)
        {
            // Relative mode writes parent-space values. The else branch writes world position and
            // rotation, but scale is local in both modes.
            this.gameObject.transform.localPosition = AnimationFrames[frame].FramePosition;
            this.gameObject.transform.localEulerAngles = AnimationFrames[frame].FrameRotation;
            this.gameObject.transform.localScale = AnimationFrames[frame].FrameScale;
        }
        else
        {
            this.gameObject.transform.position = AnimationFrames[frame].FramePosition;
            this.gameObject.transform.eulerAngles = AnimationFrames[frame].FrameRotation;
            this.gameObject.transform.localScale = AnimationFrames[frame].FrameScale;
        }
    }

    //
    // Reset's position of the current model
    //
    public void ResetAnimation()
    {
        // Throws if no frames are stored. Rotation goes to world space here, not local.
        this.transform.localPosition = AnimationFrames[0].FramePosition;
        this.transform.rotation = Quaternion.Euler(AnimationFrames[0].FrameRotation);
        this.transform.localScale = AnimationFrames[0].FrameScale;
    }

    //
    // Returns the number of frames in the current animation instance
    //
    public int GetAnimationFrameCount()
    {
        return AnimationFrames.Count;
    }

    //
    // Clears the list of current animation frames
    //
    private void ClearAnimation()
    {
        AnimationFrames.Clear();
    }

    //
    // Gets a specified frame of this animation
    //
    public Frame GetFrame(int index)
    {
        // Throws ArgumentOutOfRangeException when index is outside 0..count-1. PlayFrame uses the
        // same indexing.
        return AnimationFrames[index];
    }

    #endregion
}
