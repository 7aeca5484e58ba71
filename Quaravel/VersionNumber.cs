namespace Quaravel
{
    /// <summary>
    /// A release version: major, minor and revision name, written "1.7.final".
    /// </summary>
    public struct VersionNumber
    {
        private int _major;
        private int _minor;
        private string _revision;

        public VersionNumber(int pMajor, int pMinor, string pRevision)
        {
            _major = pMajor;
            _minor = pMinor;
            _revision = pRevision;
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}", _major, _minor, _revision);
        }
    }
}
