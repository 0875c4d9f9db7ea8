/*
 * Builds the promotion list from the user's games asynchronously, and removes a promotion.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Twitch_Switch.Models;
using Twitch_Switch.Twitch;

namespace Twitch_Switch.Promotions;

public interface IPromotionService
{
    Task<ObservableCollection<PromotionModel>> AddPromotionAsync(
        ObservableCollection<UserGames> userGames);

    void RemovePromotion();
}
