using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using Microsoft.VisualBasic.CompilerServices;


namespace DortaLia
{
    /// <summary>
    /// ExperimentalCredentialsProvider is 9999 rather than 2, so the CredentialProviderTypes values
    /// have a gap and cannot serve as array indexes.
    /// </summary>
    internal interface iprovider
    {
		string GetRegSTR(CredentialProviderTypes WhichCredentialsProvider);

		// Token: 0x020005A2 RID: 1442
		public enum CredentialProviderTypes
        {
			// Token: 0x04001517 RID: 5399
			StandardCredentialsProvider,
			// Token: 0x04001518 RID: 5400
			StandardCredentialsProviderFilter,
			// Token: 0x04001519 RID: 5401
			ExperimentalCredentialsProvider = 9999
		}


        public enum NETSETUP_JOIN_STATUS : uint
        {
            // Token: 0x040016BF RID: 5823
            NetSetupUnknownStatus = 0u,
            // Token: 0x040016C1 RID: 5825
            NetSetupUnjoined = 1u,
            // Token: 0x040016C3 RID: 5827
            NetSetupWorkgroupName,
            /// <summary>
            /// NetSetupWorkgroupName takes 2 from the preceding 1u. Inserting a member above it
            /// shifts that value, while this explicit 3 stays put.
            /// </summary>
            NetSetupDomainName = 3u,

        }
        // Token: 0x020005A9 RID: 1449
        public enum NET_API_STATUS : uint
        {
            // Token: 0x04001553 RID: 5459
            NERR_Success = 0u,
            // Token: 0x04001554 RID: 5460
            ERROR_NOT_ENOUGH_MEMORY = 8u
        }

        // Token: 0x020005AA RID: 1450
        public struct NetGroupInformation
        {
            // Token: 0x04001555 RID: 5461
            public NETSETUP_JOIN_STATUS GroupType;

            // Token: 0x04001556 RID: 5462
            public string GroupName;
        }
    }
}
