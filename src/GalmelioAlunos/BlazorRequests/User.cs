/*
 * Holds one caller's ids, display name, IP and scope as plain settable properties.
 */
namespace galnevex.API.GalmelioAlunos.BlazorRequests
{
    public class User
    {
        public int Id { get; set; }
        public int ApiSessionId { get; set; }
        public string Name { get; set; }
        public string IP { get; set; }
        public string Scope { get; set; }

        /// <summary>
        /// The session id comes first here, before the user id, which is not the property order.
        /// </summary>
        public User(int apiSessionId, int id, string name, string ip, string scope)
        {
            this.ApiSessionId = apiSessionId;
            this.Id = id;
            this.Name = name;
            this.IP = ip;
            this.Scope = scope;
        }
    }
}
