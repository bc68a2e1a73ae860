/*
 * Routes PATCH requests for group limits to IASGroupApiService. Path level 0 picks the operation
 * and level 1 is the group or collection id; for "limit", an optional level 2 is parsed as
 * setChildren and the body supplies the size in GB. Unmatched paths or methods return false, and
 * matched ones return true with no response body.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Exceptions;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Group
{
	public class ASGroupLimitApiServiceHandler : IRestHandler
	{
		private readonly IASGroupApiService _groupService;

		public ASGroupLimitApiServiceHandler(IASGroupApiService asGroupApiService)
		{
			_groupService = asGroupApiService;
		}

		public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
		{
			// Clearing both the content type and the stream leaves the response without content.
			httpResponse.ContentType = null;
			httpResponse.OutputStream = null;

			switch (httpRequest.RequestLevels[0])
			{
				case "limit":
					switch (httpRequest.HttpMethod)
					{
						case "PATCH":
							if (httpRequest.RequestLevels.Length < 2
								|| !int.TryParse(httpRequest.RequestLevels[1], out int groupId))
								throw new HttpException(400, "Please provide a valid Group or Collection Id");
							bool setChildren = false;
							// setChildren stays false when level 2 is absent; a level 2 that is
							// present but not a boolean is rejected with a 400.
							if (httpRequest.RequestLevels.Length > 2
								&& !bool.TryParse(httpRequest.RequestLevels[2], out setChildren))
								throw new HttpException(400, "Invalid boolean value in request path");
							int maxSize = httpRequest.Deserialize<int>(null);
							_groupService.SetGroupLimit(groupId, maxSize, setChildren, callContext);
							return true;

						default:
							return false;
					}

				case "accountlimits":
					switch (httpRequest.HttpMethod)
					{
						case "PATCH":
							if (httpRequest.RequestLevels.Length < 2
								|| !int.TryParse(httpRequest.RequestLevels[1], out int groupId))
								throw new HttpException(400, "Please provide a valid Group or Collection Id");
							_groupService.SetGroupAccountLimit(groupId, callContext);
							return true;

						default:
							return false;
					}
				default:
					return false;
			}
		}
	}
}
