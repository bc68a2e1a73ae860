/*
 * Swashbuckle operation filter that adds a required Authorization header parameter to the
 * generated OpenAPI description of three operations, picked by operation id.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Swashbuckle
{
    public class AuthorizationHeaderFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Ids are compared ordinally and ignoring case, so 'validate_post' also matches; every
            // other operation is left unchanged.
            if ("Validate_Post".Equals(operation.OperationId, StringComparison.OrdinalIgnoreCase) ||
                "Password_Post".Equals(operation.OperationId, StringComparison.OrdinalIgnoreCase)||
                "UserTenants_Get".Equals(operation.OperationId, StringComparison.OrdinalIgnoreCase)) 
            {
                // Parameters can be null when the operation declares none, so a list is created
                // before the header is added.
                if (operation.Parameters == null)
                    operation.Parameters = new List<OpenApiParameter>();

                operation.Parameters.Add(new OpenApiParameter
                {
                    Name = "Authorization",
                    In = ParameterLocation.Header,
                    Required = true
                });
            }
        }

        public AuthorizationHeaderFilter()
        {
        }
    }
}
