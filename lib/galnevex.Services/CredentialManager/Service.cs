using InovarDal;
using ServiceStack.OrmLite;

namespace galnevex.Services.CredentialManager
{
    public class ApiKey
    {
        public int Id { get; set; }
        public string Key { get; set; }
    }

    public class ApiKeyKey
    {
        public int Id { get; }
        public string Name { get; }

        public ApiKeyKey(int id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    /// <summary>
    /// The keys that the API keys are stored under (the Id of their ApiKey row).
    /// </summary>
    public static class ApiKeyKeys
    {
        public static readonly ApiKeyKey AUTH_INOVARALUNOS_API = new ApiKeyKey(1, nameof(AUTH_INOVARALUNOS_API));
        public static readonly ApiKeyKey PORTALIGEFE_API = new ApiKeyKey(2, nameof(PORTALIGEFE_API));
        public static readonly ApiKeyKey PORTALIGEFE_AES = new ApiKeyKey(3, nameof(PORTALIGEFE_AES));
        public static readonly ApiKeyKey MiddlewareAIApiKey = new ApiKeyKey(4, nameof(MiddlewareAIApiKey));
        public static readonly ApiKeyKey EVTAVIA_API = new ApiKeyKey(5, nameof(EVTAVIA_API));
        public static readonly ApiKeyKey PAA_API = new ApiKeyKey(6, nameof(PAA_API));
    }

    /// <summary>
    /// Reads the API keys stored in the database; none is kept in code.
    /// </summary>
    public static class Service
    {
        public static ApiKey GetApiKey(int id)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                return db.GetByIdParam<ApiKey>(id);
            }
        }
    }
}
