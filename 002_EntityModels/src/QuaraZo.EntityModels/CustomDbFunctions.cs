using System;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;
using System.Reflection;
using QuaraZo.CommonUtils;

namespace QuaraZo.EntityModels
{
    /// <summary>The database's own functions that the queries call.</summary>
    public static class CustomDbFunctions
    {
        /// <summary>The store model's namespace in a code-first model, where <see cref="StoreFunctionsConvention"/> puts the functions.</summary>
        public const string StoreNamespace = "CodeFirstDatabaseSchema";

        /// <summary>
        /// The seconds from <paramref name="start"/> to <paramref name="end"/> with the excluded days (weekends) left out;
        /// the database's function dbo.DiffSecondsSkipExcluded inside a query, this same count outside one.
        /// </summary>
        [DbFunction(StoreNamespace, "DiffSecondsSkipExcluded")]
        public static long? DiffSecondsSkipExcluded(DateTime? start, DateTime? end)
        {
            if (!start.HasValue || !end.HasValue)
            {
                return null;
            }
            return (long)(DateTimeHelper.DateDiffExcludingWeekends(start.Value, end.Value) * 60);
        }

        /// <summary>
        /// Declares each function of <see cref="CustomDbFunctions"/> in the store model (as the database's dbo function of
        /// the same name, parameters and result), so that a query calling it is translated into a call of the database's function.
        /// </summary>
        public class StoreFunctionsConvention : IStoreModelConvention<EntityContainer>
        {
            public void Apply(EntityContainer item, DbModel model)
            {
                Func<Type, EdmType> storeType = t => model.ProviderManifest.GetStoreType(TypeUsage.CreateDefaultTypeUsage(
                    System.Data.Entity.Core.Metadata.Edm.PrimitiveType.GetEdmPrimitiveTypes().First(p => p.ClrEquivalentType == (Nullable.GetUnderlyingType(t) ?? t)))).EdmType;
                foreach (MethodInfo method in typeof(CustomDbFunctions).GetMethods().Where(m => m.GetCustomAttribute<DbFunctionAttribute>() != null))
                {
                    var attribute = method.GetCustomAttribute<DbFunctionAttribute>();
                    model.StoreModel.AddItem(EdmFunction.Create(attribute.FunctionName, attribute.NamespaceName, DataSpace.SSpace, new EdmFunctionPayload
                    {
                        Schema = "dbo",
                        IsComposable = true,
                        IsBuiltIn = false,
                        IsNiladic = false,
                        ParameterTypeSemantics = ParameterTypeSemantics.AllowImplicitConversion,
                        Parameters = method.GetParameters().Select(p => FunctionParameter.Create(p.Name, storeType(p.ParameterType), ParameterMode.In)).ToList(),
                        ReturnParameters = new[] { FunctionParameter.Create("result", storeType(method.ReturnType), ParameterMode.ReturnValue) }
                    }, null));
                }
            }
        }
    }
}
