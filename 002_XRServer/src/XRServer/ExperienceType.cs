/*
 * Kinds of experience; None is first, so an unset value defaults to it.
 */
namespace XRServer {
    public enum ExperienceType {
        None,
        Visualization,
        Snapshots,
        Layout,
		FactoryLayout,
        DesignReview
    }
}
