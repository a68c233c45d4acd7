/*
 * Defines three small holders: a username and password pair, a sign-in outcome with its cookie,
 * token and untyped response, and a user's name and id.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class Auth
    {
        public string Username { get; set; }
        public string Pwd { get; set; }
    }

      public class AuthenticationResult
      {
          public bool Success { get; set; }
          public string UserCookie { get; set; }
          public string Token { get; set; }
          public object Response { get;set;}
      }

      public class AuthUser
      {
          public string LastName { get; set; }
          public string FirstName { get; set; }
          public string UserId { get; set; }
      }

}
