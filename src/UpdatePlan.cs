/*
 * Plain data holder: public fields only, with no methods or validation.
 */
namespace BELNONEX
{
    public sealed class UpdatePlan
    {
        public int Parent;
        public string Target;
        public string OriginalHash;
        public string NewHash;
        public string Version;
        public string[] OpenFiles;
    }
}
