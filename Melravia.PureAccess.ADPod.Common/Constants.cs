/*
 * Holds fixed values as nested static classes: LDAP filters for people and groups, a configuration
 * error message, and the header and cookie names that carry web credentials and tokens.
 */
namespace Melravia.PureAccess.ADPod.Common
{
	public static class Constants
	{
		public static class ActiveDirectory
		{
			public static class SearchFilters
			{
				public const string AllUsers = "(objectClass=person)";
				public const string AllGroups = "(&(objectCategory=group))";
			}
		}

		public static class Messages
		{
			public const string ConfigNotInitialized ="Configuration failed to initialize";
		}

		public static class Web
		{

			public const string PasswordHeader = "pwd";
			public const string UsernameHeader = "username";
			public const string UsernameCookie = "username";
			public const string TokenCookie = "utoken";
			public const string TenantId = "tenantId";

			public const string PASSWORD_HEADER = "pwd";
			
			public const string USERNAME_HEADER = "username";
			
			public const string USERNAME_COOKIE = "username";
			
			public const string TOKEN_COOKIE = "utoken";

			/// <summary>
			/// Unlike the string TenantId above, this is an int, so the two cannot be swapped.
			/// </summary>
			public const int TENANT_ID = 215;
		}
	}
}
