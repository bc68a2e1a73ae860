/*
 * Turns the exception caught by ASP.NET Core's exception-handler middleware into one client
 * message. Aggregates are flattened and reduced to one message, Entity Framework validation errors
 * are appended, and each exception is logged at debug level with the request method and path.
 * Handle gets the composed message only when the flag is set, and null otherwise.
 */
using System.Data.Entity.Validation;
using System.Linq;
using Garmevan.StoragePlatform.Common.Web;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;
namespace Garmevan.StoragePlatform.AccountServerProtocol
{
    public class ASWebApiExceptionHandler : WebApiExceptionHandler
    {
        public override Task HandleAsync(HttpContext context)
        {
            var exceptionHandlerPathFeature = context.Features.Get<IExceptionHandlerPathFeature>();
            var exception = exceptionHandlerPathFeature.Error;
            var message = exception.Message;

            var isValidationError = false;
            if (exception is AggregateException aggregateException)
            {
                // Flatten lifts nested aggregates, so InnerExceptions holds only non-aggregate
                // exceptions.
                aggregateException = aggregateException.Flatten();
                if (aggregateException.InnerExceptions.Count > 1)
                {
                    // Only one message can be returned, so the full aggregate text goes to the log
                    // and the first inner message is kept; with zero inners the aggregate's own
                    // message remains.
                    Logger.Debug(exception.Message);
                    //Since we can't return multiple issues, the first one will be returned to the client.
                    message = aggregateException.InnerExceptions[0].Message;
                }
                else if (aggregateException.InnerException != null)
                {
                    message = aggregateException.InnerException.Message;
                }
                foreach (var innerException in aggregateException.InnerExceptions)
                {
                    var innerExceptionMessage = innerException.Message;
                    // GetBaseException follows the InnerException chain to its end; the cast
                    // yields null for other types, which makes GetValidationErrors return false.
                    if (GetValidationErrors(innerException.GetBaseException() as DbEntityValidationException, out string validationErrorMessages))
                    {
                        innerExceptionMessage += validationErrorMessages;
                        // Each inner's suffix is appended, so two failing inners give the first
                        // message plus both suffixes.
                        message += validationErrorMessages;
                    }
                    Logger.Debug(innerException, context.Request.Method+ " "+ context?.Request?.PathBase.Value + "/" + context?.Request?.Path.Value + ": " + innerExceptionMessage);
                }
                // Set for any aggregate, whether or not validation text was found.
                isValidationError = true;
            }
            else
            {
                var baseException = exception.GetBaseException();
                if (GetValidationErrors(baseException as DbEntityValidationException, out string validationErrorMessages))
                {
                    message += validationErrorMessages;
                    isValidationError = true;
                }
                Logger.Debug(exception, context.Request.Method + " " + context?.Request?.PathBase.Value + "/" + context?.Request?.Path.Value + ": " + message);
            }
            Handle(context, isValidationError ? new Exception(message, exception) : null);
            return Task.CompletedTask;
        }

        private bool GetValidationErrors(DbEntityValidationException ve, out string validationErrorMessages)
        {
            if (ve == null)
            {
                validationErrorMessages = null;
                return false;
            }
            var errorMessages = ve.EntityValidationErrors
              .SelectMany(x => x.ValidationErrors)
              .Select(x => x.ErrorMessage);
            // For example, "Name required" and "Too long" give " Validation errors: Name required;
            // Too long", with a leading space for appending.
            validationErrorMessages = " Validation errors: " + string.Join("; ", errorMessages);
            return true;
        }
    }
}
