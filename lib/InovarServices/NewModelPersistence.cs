using Dapper;
using InovarDal;
using Newtonsoft.Json;

namespace InovarServices
{
    /// <summary>Models kept whole under a name, as JSON.</summary>
    public static class NewModelPersistence
    {
        /// <summary>The model stored under the name; the type's default when there is none.</summary>
        public static T DeSerializeModel<T>(string nome)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var json = db.ExecuteScalar<string>("SELECT Modelo FROM ModeloPersistido WHERE Nome = @nome", new { nome });
                return json == null ? default(T) : JsonConvert.DeserializeObject<T>(json);
            }
        }

        public static void SerializeModel(object model, string nome)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("INSERT OR REPLACE INTO ModeloPersistido (Nome, Modelo) VALUES (@nome, @modelo)",
                    new { nome, modelo = JsonConvert.SerializeObject(model) });
            }
        }
    }
}
