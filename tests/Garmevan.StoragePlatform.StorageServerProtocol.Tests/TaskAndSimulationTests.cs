/*
 * Drives the running server's task queue and retention simulation over HTTPS with admin
 * credentials. Json checks each status and fails with the status and body when it differs. A
 * posted roll-up must be listed and then polled until it completes; a retention simulation over
 * four restore points must show which days and which points are kept.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>The running server's MVC controllers: api/task/Queue and api/simulation/RetentionSimulation.</summary>
    public class TaskAndSimulationTests
    {
        private static JToken Json(HttpResponseMessage response, HttpStatusCode expected)
        {
            string body = response.Content.ReadAsStringAsync().Result;
            // The body is read before the check, so a wrong status shows the body in the failure
            // message.
            Assert.True(expected == response.StatusCode, response.StatusCode + ": " + body);
            return JToken.Parse(body);
        }

        private static StringContent Body(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        [Fact]
        public void PostedTaskIsListedAndRunsToCompletion()
        {
            using (var server = new RunningServer())
            using (var client = server.Client())
            {
                // A roll-up with no account is the server's roll-up controller.
                var created = Json(client.PostAsync("/api/task/Queue", Body("{\"TaskType\":\"RollUp\",\"Parameters\":{}}")).Result, HttpStatusCode.Created);
                // The created task's id, which also forms its location.
                string taskId = (string)created["taskId"];
                Assert.Equal("/api/task/Queue/" + taskId, (string)created["location"]);

                var all = (JArray)Json(client.GetAsync("/api/task/Queue?includeCompleted=true").Result, HttpStatusCode.OK);
                Assert.Contains(all, t => (string)t["taskId"] == taskId);

                JToken task = null;
                // Polls every 500 ms for up to two minutes; if the task never completes, task
                // keeps its last state and the assert after the loop fails.
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                while (DateTime.UtcNow < deadline)
                {
                    task = Json(client.GetAsync("/api/task/Queue/" + taskId).Result, HttpStatusCode.OK);
                    // Status and type come as numbers in the JSON, so they are compared with the
                    // enum values as ints.
                    if ((int)task["status"] == (int)Common.Enums.TaskStatus.Completed)
                        break;
                    Thread.Sleep(500);
                }
                Assert.Equal((int)Common.Enums.TaskStatus.Completed, (int)task["status"]);
                Assert.Equal((int)Common.Enums.StorageServerTasks.RollUp, (int)task["taskType"]);

                // An unknown task id gets 404.
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("/api/task/Queue/" + Guid.NewGuid()).Result.StatusCode);
            }
        }

        [Fact]
        public void RetentionSimulationKeepsTheLastPointOfEachRetainedDay()
        {
            using (var server = new RunningServer())
            using (var client = server.Client())
            {
                // Four points on three days; the last day has two, at 10:00 and 11:00.
                const string points = "[{\"Date\":\"2026-12-10T10:00:00Z\"},{\"Date\":\"2026-12-11T10:00:00Z\"},{\"Date\":\"2026-12-12T10:00:00Z\"},{\"Date\":\"2026-12-12T11:00:00Z\"}]";
                // With two daily backups kept, the last two days with points are retained, and on
                // each only its last point. The flags therefore read false for the first day and
                // true for the second, then false and true for the 10:00 and 11:00 points of the
                // last day.
                var response = Json(client.PostAsync("/api/simulation/RetentionSimulation",
                    Body("{\"Criteria\":{\"DailyBackupCount\":2,\"IanaTimeZoneId\":\"UTC\"},\"RestorePoints\":" + points + "}")).Result, HttpStatusCode.OK);
                Assert.Equal(new[] { "2026-12-11", "2026-12-12" }, response["datesWithRetains"].Select(d => (string)d));
                Assert.Equal(new[] { false, true, false, true }, response["restorePoints"].Select(p => (bool)p["retain"]));
                // minDate is the first day, the earliest point's date, even though nothing on it
                // is retained.
                Assert.Equal("2026-12-10", ((DateTime)response["minDate"]).ToString("yyyy-MM-dd"));

                // Points with no time zone in the criteria are refused.
                Assert.Equal(HttpStatusCode.BadRequest, client.PostAsync("/api/simulation/RetentionSimulation",
                    Body("{\"Criteria\":{\"DailyBackupCount\":2},\"RestorePoints\":" + points + "}")).Result.StatusCode);
            }
        }
    }
}
