namespace InovarDal.IdentOrmModel
{
    /// <summary>
    /// A one-time hand-over of an API session to the Blazor front end.
    /// </summary>
    public class BlazorRequest
    {
        public int Id { get; set; }
        public int ApiSessionId { get; set; }
        public string JsonPayload { get; set; }
        public string Token { get; set; }
    }
}
