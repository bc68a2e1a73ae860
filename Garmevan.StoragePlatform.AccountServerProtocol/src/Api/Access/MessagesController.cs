/*
 * Stores a contact request from the calling user as a new row in Web.Messages, for callers in the
 * admin, groupadmin or storageadmin roles. The POST action resolves the caller's name to a
 * non-deleted AccessUser ID through the injected entity context. It then inserts the row with
 * parameterized raw SQL and returns 201 Created.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Data.SqlClient;
using AspNetCore = Microsoft.AspNetCore.Mvc;
using HttpException = Renvinex.Utilities.Exceptions.HttpException;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Access
{
	[Authorize(Roles = "admin,groupadmin,storageadmin")]
	[AspNetCore.Route("api/access/user/[controller]")]
	public class MessagesController : ASBaseDbApiController
	{
		/// <summary>
		/// The same entity context serves both the user lookup and the raw insert.
		/// </summary>
		private readonly StoragePlatformEntities context;

		public MessagesController(IDbAccess dbAccess, StoragePlatformEntities dbContext) : base(dbAccess)
		{
			this.context = dbContext;
		}

		/// <summary>
		/// Create a Message with the GW including providing the context of the message
		/// </summary>
		/// <param name="message">Message object to be stored</param>
		[AspNetCore.HttpPost]
		public async Task<AspNetCore.IActionResult> PostMessage([AspNetCore.FromBody] dtoMessages message) {
			//authenticate the user
			CallContext requestUser = this.GetCallContext();
			if(requestUser is null)
				return this.Unauthorized();

			//obtain account ID based on the username
			int? requestUserId = await context.AccessUser.Where(u => u.Name == requestUser.UserName && u.Deleted == false)
				.Select(u => (int?)u.Id)
				.SingleOrDefaultAsync();

			if(!requestUserId.HasValue)
				return this.NotFound();
			
			//build query string
			List<SqlParameter> sqlParams = new List<SqlParameter>();
			sqlParams.Add(new SqlParameter("UserId", requestUserId));
			// Null text is sent as DBNull.Value because a SqlParameter whose Value is null is left
			// out of the command entirely.
			sqlParams.Add(new SqlParameter("Context", (object)message.Context ?? DBNull.Value));
			sqlParams.Add(new SqlParameter("Message", (object)message.Message ?? DBNull.Value));
			try	{
				// The timestamp comes from the database's UTC clock, and each row starts flagged
				// as a contact request and as not yet processed.
				await context.Database.ExecuteSqlCommandAsync("insert into Web.Messages (AccessUserId,LogDateTime,Context,Message,ContactRequest,Processed)" +
				"Values (@UserId, GetUTCDate(), @Context, @Message, 1, 0)", sqlParams.ToArray());
			}
			catch (SqlException ex) {
				// Any SQL error is read as this platform lacking the endpoint and answered with
				// 400; other exceptions give 500.
				string msg = "The 'api/access/user/message' endpoint is not supported on this platform";
				this.Logger.Warn(ex, msg + ": " + ex.Message);
				return this.BadRequest(msg);
			}	catch(Exception ex) {
				this.Logger.Warn(ex, "Could not create contact request for user  '" + requestUser.UserName + "': " + ex.Message);
				return this.InternalServerError();
			}
			
			this.Logger.Info("Contact request was registered for AccessUser '" + requestUser.UserName + "'");
			return this.StatusCode(HttpStatusCode.Created);
		}
	}
}
