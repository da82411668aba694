using System;
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using Renmenex.ContentUpdate;
using Microsoft.ApplicationBlocks.Data;
using Renmenex.SessionState;
using Renmenex.ContentUpdate.UI.EditorControls;

namespace WSDocumentManager
{
	/// <summary>
	/// A per-user GUID token kept in the database through stored procedures; the userID constructor
	/// both creates and stores it.
	/// </summary>
	public class SiteUserToken
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SiteUserToken"/> class.
		/// </summary>
		public SiteUserToken()
		{
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="SiteUserToken"/> class.
		/// </summary>
		/// <param name="userID">The user ID.</param>
		public SiteUserToken(string userID)
		{
			this.UserID = userID;
			// A new GUID string, 36 characters with hyphens, so every issued token value is
			// distinct.
			this.TokenValue = Guid.NewGuid().ToString();
			this.Valid = true;
			this.DateCreated = System.DateTime.Now;
			

			// Runs after every property is set; a database error propagates out of the
			// constructor, so no unstored token reaches a caller.
			SiteUserToken.InsertToken(this.UserID, this.TokenValue, this.Valid, this.DateCreated);
		}
		/// <summary>
		/// Gets or sets the user ID.
		/// </summary>
		/// <value>The user ID.</value>
		public string UserID { get; private set; }
		/// <summary>
		/// Gets or sets the token value.
		/// </summary>
		/// <value>The token value.</value>
		public string TokenValue { get; private set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="SiteUserToken"/> is valid.
		/// </summary>
		/// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
		public bool Valid { get; private set; }
		/// <summary>
		/// Gets or sets the date created.
		/// </summary>
		/// <value>The date created.</value>
		public DateTime DateCreated { get; private set; }
		/// <summary>
		/// Gets or sets the cat topic rights.
		/// </summary>
		/// <value>The cat topic rights.</value>
		public string CatTopicRights { get; private set; }
		/// <summary>
		/// Gets or sets the cat topics.
		/// </summary>
		/// <value>The cat topics.</value>
		public List<String> CatTopics { get; private set; }

		/// <summary>
		/// Gets the user ID.
		/// </summary>
		/// <param name="token">The token.</param>
		/// <returns></returns>
		public static string GetUserID(string token)
		{
			// retrieve user ID by calling the udsp_WSDM_GetUserIdByToken stored procedure
			return GetUserIdByToken(token);
		}
		/// <summary>
		/// Inserts the token.
		/// </summary>
		/// <param name="userId">The user ID.</param>
		/// <param name="tokenValue">The token.</param>
		/// <param name="valid">if set to <c>true</c> [valid].</param>
		/// <param name="dateCreated">The date created.</param>
		public static void InsertToken(string userId, string tokenValue, bool valid, DateTime dateCreated)
		{
			SqlParameter[] parameters = new SqlParameter[3];

			parameters[0] = new SqlParameter("@UserId", userId);
			parameters[1] = new SqlParameter("@TokenValue", tokenValue);
			parameters[2] = new SqlParameter("@Valid", valid);

			try
			{
				string sproc = "udsp_WSDM_InsertToken";
				SqlHelper.ExecuteNonQuery(Utility.ConnString, CommandType.StoredProcedure, sproc, parameters);
			}
			catch (Exception ex)
			{
				DevLog.Write("SiteUserToken",
				             "InsertToken",
				             "",
				             string.Format("Error InsertToken: {0}",
				                           ex.Message));
				// Rethrown after logging so the constructor fails instead of handing out a token
				// that was never saved.
				throw;
			}
		}
		/// <summary>
		/// Revokes all tokens of the user.
		/// </summary>
		/// <param name="userId">The user ID.</param>
		public static void RevokeTokens(string userId)
		{
			SqlParameter[] parameters = new SqlParameter[1];

			parameters[0] = new SqlParameter("@UserId", userId);

			try
			{
				string sproc = "udsp_WSDM_RevokeTokens";
				SqlHelper.ExecuteNonQuery(Utility.ConnString, CommandType.StoredProcedure, sproc, parameters);
			}
			catch (Exception ex)
			{
				// Errors are only logged; the method returns normally whether or not revocation
				// happened.
				DevLog.Write("SiteUserToken",
				             "RevokeTokens",
				             "",
				             string.Format("Error RevokeTokens: {0}",
				                           ex.Message));
			}
		}
		/// <summary>
		/// Gets the user ID by token.
		/// </summary>
		/// <param name="token">The token.</param>
		/// <returns></returns>
		public static string GetUserIdByToken(string token)
		{
			// An empty string is the "not found" result; it is kept when the procedure returns no
			// row, NULL, or fails.
			string userID = "";
			string sproc = "udsp_WSDM_GetUserIdByToken";
			SqlParameter[] parameters = new SqlParameter[1];

			parameters[0] = new SqlParameter("@TokenValue", token);
			try
			{
				object result = SqlHelper.ExecuteScalar(Utility.ConnString,
				                                        CommandType.StoredProcedure,
				                                        sproc,
				                                        parameters);

				// ExecuteScalar yields null when there is no row and DBNull.Value for a NULL
				// column; both leave userID empty.
				if (result != null && result != DBNull.Value)
					userID = result.ToString();
			}
			catch (Exception ex)
			{
				DevLog.Write("SiteUserToken",
				             "GetUserTokens",
				             "",
				             string.Format("Error GetUserTokens: {0}",
				                           ex.Message));
			}

			return userID;
		}
	}
}
