/*
 * Exposes a Web API controller that issues, revokes and resolves per-user tokens through
 * SiteUserToken, which stores them with stored procedures. Issuing and revoking need the caller's
 * token to equal TokenGeneratorToken, and a mismatch becomes a 404 response. Resolving a token to
 * a user ID has no such check.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Renmenex.ContentUpdate;

namespace WSDocumentManager.Services.Controllers
{
	/// TokenController.cs
	///   TokenController: allows external applications to create 
	///   and retrieve the Token Value of the SITE-USER-TOKEN
	
	public class TokenController : ApiController
	{
		// constants
		public const string TokenGeneratorToken = "YOUR_TOKEN_GENERATOR_SECRET";
		
		// GET api/Token/5678&token=123
		public string GetUserToken(int id, string token)
		{
			if (token == TokenGeneratorToken)
			{
				// Constructing with a user ID creates a new GUID token and inserts it into the
				// database at once; an insert failure is rethrown.
				SiteUserToken siteUserToken = new SiteUserToken(id.ToString());
				
				DevLog.Write("TokenController", "GetUserToken", "", string.Format("return id:{0}, token:{1}, siteUserToken: {2}", id, token == null ? "null" : "***", siteUserToken.TokenValue == null ? "null" : "***"));
				
				return siteUserToken.TokenValue;
			}
			else
			{
				DevLog.Write("TokenController", "GetUserToken", "", string.Format("the passed token '{0}' is not valid", token));
				var resp = new HttpResponseMessage(HttpStatusCode.NotFound)
				{
					Content = new StringContent(string.Format("the passed token '{0}' is not valid.", token)),
					ReasonPhrase = "Token Not Found"
				};
				
				// Throwing HttpResponseException makes Web API send this 404 message instead of a
				// return value.
				throw new HttpResponseException(resp);
			}
		}

		// DELETE api/Token/5678&token=123 
		public void Delete(int id, string token)
		{
			DevLog.Write("TokenController", "Delete", "", string.Format("Start Delete: - token :{0} - id: {1}", token == null ? "Null" : "***", id));
			
			if (token == TokenGeneratorToken) 
			{
				SiteUserToken.RevokeTokens(id.ToString());
			}
			else 
			{
				var resp = new HttpResponseMessage(HttpStatusCode.NotFound)
				{
					Content = new StringContent(string.Format("the passed token '{0}' is not valid.", token)),
					ReasonPhrase = "Token Not Found"
				};
				
				throw new HttpResponseException(resp);
			}
			
			
		}
		
		// GET api/Token/abc-token-value
		public int GetUserID(string token)
		{
			string userID = SiteUserToken.GetUserID(token);

			// An empty ID comes back both when no row matches and when the query failed, since
			// GetUserIdByToken logs and swallows errors; both cases give -1.
			if (string.IsNullOrEmpty(userID))
				return -1;
			else
				return int.Parse(userID);
		}

	}
}
