/*
 * Runs the retention engine over a caller-supplied list of restore points, without touching stored
 * data. It returns those same points, now carrying Retain and ToHsm flags, along with date
 * summaries.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNetCore.Mvc;
using Garmevan.StoragePlatform.StorageServer.Retention;
using Garmevan.StoragePlatform.StorageServer.Retention.Digesters;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.Simulation
{
    [Route("api/simulation/[controller]")]
    public class RetentionSimulationController : ApiController
    {
        [ProducesResponseType(typeof(RetentionSimulationResponse), 200)]
        [HttpPost]
        public async Task<IActionResult> PostSimulateRetention([FromBody] RetentionSimulationRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // A missing list is rejected, but an empty list is accepted and skips the engine
            // entirely.
            if (request?.RestorePoints == null)
                return BadRequest("Restore points not specified");

            if (request.RestorePoints.Count > 0)
            {
                // Clear up anything that's already calculated
                request.RestorePoints.ForEach(x =>
                {
                    x.Retain = false;
                    x.ToHsm = false;
                });
                
                // This is checked only when there are points to process, so an empty list needs no
                // criteria at all.
                if (request.Criteria?.IanaTimeZoneId == null)
                    return BadRequest("Retention criteria IANA TimeZone not specified");

                var retentionEngine = new RetentionEngine(
                    request.Criteria,
                    new StandardDigester(request.Criteria));

                // The request's own objects are passed in through the interface rather than
                // copied. Any flags the engine sets on them therefore appear in the response built
                // below.
                await retentionEngine.Process(request.RestorePoints.Cast<Indexing.IRestorePoint>().ToList());
            }
            
            // For an empty list this yields an empty response with default minimum and maximum
            // dates.
            var response = new RetentionSimulationResponse(request.RestorePoints);

            return Ok(response);
        }
    }
}
