/*
 * Swashbuckle operation filter that replaces the request body schema of the two group create and
 * patch operations with schemas generated from the create and update transfer types; other
 * operation ids return untouched.
 */
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Swashbuckle
{
    internal class DeltaOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            switch (operation.OperationId)
            {
                case "Groups_PostGroup":
                    // Only the first content entry gets the new schema, and First throws if the
                    // request body has no content entries.
                    operation.RequestBody.Content.First().Value.Schema = RegisterType(context.SchemaGenerator,
                        context.SchemaRepository, typeof(dtoBackupGroupCreate));
                    return;
                case "Groups_PatchGroup":
                    operation.RequestBody.Content.First().Value.Schema = RegisterType(context.SchemaGenerator,
                        context.SchemaRepository, typeof(dtoBackupGroupUpdate));
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Generating through the context's schema repository registers the type there, so the
        /// returned schema can refer to it; the remaining arguments are passed as null.
        /// </summary>
        private OpenApiSchema RegisterType(ISchemaGenerator schemaGenerator, SchemaRepository schemaRepository, Type type)
        {
            return schemaGenerator.GenerateSchema(type, schemaRepository, null, null, null);
        }
    }
}
