using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>
    /// MariaDB/MySQL have no table-valued functions, and their Entity Framework provider cannot put one in a query.
    /// The model's composable functions (GetChildGroupsFunc, GetStoragePoolsForGroupFunc) are therefore held in the
    /// database as views named "&lt;function&gt;_Rows", with a column for each parameter; this interceptor replaces
    /// each call in a store query by that view filtered on the arguments and projected to the function's columns.
    /// </summary>
    public class TableFunctionInterceptor : IDbCommandTreeInterceptor
    {
        /// <summary>Suffix of the view that holds the rows of a table-valued function.</summary>
        public const string RowsSuffix = "_Rows";

        /// <inheritdoc />
        public void TreeCreated(DbCommandTreeInterceptionContext interceptionContext)
        {
            var tree = interceptionContext.Result as DbQueryCommandTree;
            if (tree == null || tree.DataSpace != DataSpace.SSpace) return;

            var rewriter = new Rewriter(tree.MetadataWorkspace);
            var query = tree.Query.Accept(rewriter);
            if (rewriter.Changed)
            {
                interceptionContext.Result = new DbQueryCommandTree(tree.MetadataWorkspace, tree.DataSpace, query, true, tree.UseDatabaseNullSemantics);
            }
        }

        private class Rewriter : DefaultExpressionVisitor
        {
            private readonly EntityContainer storeContainer;

            public Rewriter(MetadataWorkspace workspace)
            {
                storeContainer = workspace.GetItems<EntityContainer>(DataSpace.SSpace).Single();
            }

            public bool Changed { get; private set; }

            public override DbExpression Visit(DbFunctionExpression expression)
            {
                var function = expression.Function;
                EntitySet rows;
                if (!function.IsComposableAttribute || function.ReturnParameter == null ||
                    !(function.ReturnParameter.TypeUsage.EdmType is CollectionType collection) ||
                    !storeContainer.TryGetEntitySetByName(function.Name + RowsSuffix, false, out rows))
                {
                    return base.Visit(expression);
                }

                Changed = true;
                var scan = rows.Scan().BindAs(function.Name);
                DbExpression predicate = null;
                for (var i = 0; i < function.Parameters.Count; i++)
                {
                    var argument = VisitExpression(expression.Arguments[i]);
                    var equal = scan.Variable.Property(function.Parameters[i].Name).Equal(argument);
                    predicate = predicate == null ? equal : predicate.And(equal);
                }

                var filtered = (predicate == null ? scan.Expression : scan.Filter(predicate)).BindAs(function.Name + "Rows");
                var columns = ((RowType)collection.TypeUsage.EdmType).Properties
                    .Select(p => new KeyValuePair<string, DbExpression>(p.Name, filtered.Variable.Property(p.Name)));
                return filtered.Project(DbExpressionBuilder.NewRow(columns));
            }
        }
    }
}
