/*
 * Request body carrying a single access key string.
 */
namespace galnevex.API.Models
{
	public class MiddlewareAIAccessKeyModel
	{
		public string Key { get; set; }
	}
}
