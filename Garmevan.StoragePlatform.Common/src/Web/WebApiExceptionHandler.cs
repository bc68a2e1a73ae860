/*
 * Turns an exception captured by the ASP.NET Core exception handler middleware into a JSON error
 * response. HandleAsync reads the exception from IExceptionHandlerPathFeature and logs it at debug
 * level, logging each inner exception for an AggregateException. It then calls Handle, which logs
 * again at error level with user and client IP, sets the status code and writes a serialized
 * HttpError body.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;
using NLog;
using Renvinex.Utilities.Exceptions;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;

namespace Garmevan.StoragePlatform.Common.Web
{
    public class WebApiExceptionHandler
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public virtual Task HandleAsync(HttpContext context)
        {
            IExceptionHandlerPathFeature exceptionHandlerPathFeature = context.Features.Get<IExceptionHandlerPathFeature>();
            Exception knownException = exceptionHandlerPathFeature.Error;

            if (knownException is AggregateException aggregateException)
            {
                // Flatten merges nested aggregates, so InnerExceptions holds no AggregateException
                // and InnerException is the first of them. With no inner exceptions it is null,
                // and Handle falls back to the aggregate itself.
                aggregateException = aggregateException.Flatten();

                if (aggregateException.InnerExceptions.Count > 1)
                {
                    Logger.Debug(knownException.Message);
                }
                foreach (Exception exception in aggregateException.InnerExceptions)
                {
                    Logger.Debug(exception, context.Request.Method + " " + context.Request.PathBase + "/" + context.Request.Path + ": " + exception.Message);
                }
                Handle(context, aggregateException.InnerException);
            }
            else
            {
                Logger.Debug(knownException, context.Request.Method + " " + context.Request.PathBase + "/" + context.Request.Path + ": " + knownException.Message);
                Handle(context);
            }
            return Task.CompletedTask;
        }

        protected static void Handle(HttpContext context, Exception? responseException = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            IExceptionHandlerPathFeature exceptionHandlerPathFeature = context.Features.Get<IExceptionHandlerPathFeature>();
            Exception knownException = exceptionHandlerPathFeature.Error;
            // An exception passed in from HandleAsync takes precedence over the one stored in the
            // feature.
            Exception exceptionToReturn = responseException ?? knownException;

            HttpRequest? request = context.Request;
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            string username = context.User?.Identity?.Name;
            IPAddress? ip = context.Connection.RemoteIpAddress;

            string method = request.Method;
            string uriAndQuery = request.GetEncodedPathAndQuery();

            string logMessage = $"[API call from {username}@{ip}] {method} {uriAndQuery} Internal Server Error";
            
            Logger.Error(exceptionToReturn, logMessage + ": " + exceptionToReturn.Message.TrimEnd());
            // The status is set before the body is written, because writing starts the response
            // and the status can no longer change after that.
            context.Response.StatusCode = GetStatusCodeForException(exceptionToReturn);

            // Details are included only when context.Items holds "HttpExposeErrorDetails" set to
            // true. A missing key gives false, and a non-bool value makes the cast throw.
            bool includeErrorDetail = context.Items.TryGetValue("HttpExposeErrorDetails", out object? exposeErrorDetails) && (bool)exposeErrorDetails!;
            HttpError httpError = new HttpError(exceptionToReturn, includeErrorDetail);
            // The write is waited on synchronously, so Handle returns only after the body is sent.
            context.Response.WriteAsync(JsonConvert.SerializeObject(httpError)).GetAwaiter().GetResult();
        }

        private static int GetStatusCodeForException(Exception exception)
        {
            // For example, an HttpException built with 404 yields 404, while an exception that is
            // neither type yields 500.
            if (exception is HttpException httpException)
            {
                return httpException.GetHttpCode();
            }
            else if (exception is HttpResponseException httpResponseException)
            {
                return (int)httpResponseException.Response.StatusCode;
            }
            return 500;
        }
    }
}
