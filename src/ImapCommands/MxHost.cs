/*
 * Holds one mail exchanger's host name and preference from an MX answer, both fixed at
 * construction.
 */
namespace ImapCommands {
    internal class MxHost {
        #region Constructors

        public MxHost(string hostName, int preference) {
            this.HostName=hostName;
            this.Preference=preference;
            }

        #endregion

        #region Properties

        public readonly int Preference;
        public readonly string HostName;

        #endregion
        }
}
