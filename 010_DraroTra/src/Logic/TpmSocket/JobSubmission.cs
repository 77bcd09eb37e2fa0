/*
 * Holds the settings of one job submission; a new instance starts with ReleaseTime -1 and Priority
 * 2, and all other members are unset.
 */
namespace DraroTra.Logic.TpmSocket {
  public class JobSubmission {
    public JobSubmission() {
      ReleaseTime = -1;
      Priority = 2;
    }
    public string UserName { get; set; }
    public string ProcessName { get; set; }
    public int OptionsID { get; set; }
    public string OptionsString { get; set; }
    public int Priority { get; set; }
    public int ReleaseTime { get; set; }
    public string FileName { get; set; }
  }
}
