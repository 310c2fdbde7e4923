// BaseModel stands in two namespaces: QuaraZo.Api.DataContract (Api.cs, part 005) and QuaraZo.SharedServices.DataContracts
// (which GlobalUsings.QueryServices.cs imports everywhere). Every file of the web application that writes BaseModel
// unqualified means the Api one (it imports QuaraZo.Api.DataContract or lives in it); those naming the shared one qualify it.
global using BaseModel = QuaraZo.Api.DataContract.BaseModel;
// VariableXPathBuilder (a member path's XPath) stands in QuaraZo.EntityModels.Helper (part 002), which the form generator's
// files (E_Forms.Classes) name unqualified without importing that namespace.
global using VariableXPathBuilder = QuaraZo.EntityModels.Helper.VariableXPathBuilder;
