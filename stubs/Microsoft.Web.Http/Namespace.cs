// Stand-in for the namespace of ASP.NET Web API versioning (Microsoft.Web.Http), which the project
// imports but whose members it does not call.
namespace Microsoft.Web.Http { }
