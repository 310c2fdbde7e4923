// The query-service base types (IFieldsSelector, DCFieldsSelectorBase, IApiQueryParameters, IApiQueryServices,
// IWebApiContext, the query parameters ...) that the web application's query services in
// E_Forms.WebApi.Version1.QueryServices name without qualification live in part 005 under
// QuaraZo.SharedServices.QueryServices, the namespace of the shared query services.
global using QuaraZo.SharedServices.QueryServices;
global using QuaraZo.SharedServices.QueryServices.QueryParameters;
// The data contracts moved down from 001 (BaseModelList, StepDC, ...) are reached the same way.
global using QuaraZo.SharedServices.DataContracts;
// The Web API's own data contracts (E_Forms.WebApi.Version1.DataContracts: BasicAuthenDC, OAuthDC, ...), which its query
// services and controllers name unqualified beside the shared ones.
global using E_Forms.WebApi.Version1.DataContracts;
