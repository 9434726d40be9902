/*
 * Subscribes to push topics and fetches a token string asynchronously.
 */
using System.Threading.Tasks;

namespace MireVel.Notifications {
	public interface INotificationService {
		void SubscribeToTopic(string topic);
		Task<string> GetTokenAsync();
	}
}
