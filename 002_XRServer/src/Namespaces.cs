// The client app's namespaces and Unity's Unity.Profiling, which some of these scripts name in using lines; nothing of theirs is used on the server.
namespace Extensions { }
namespace XRMediation { }
namespace Assets.Scripts.Interaction { }
namespace Unity.Profiling { }
