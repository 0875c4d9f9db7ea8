/*
 * Exposes the static Promotion operations through IPromotionService, forwarding each call
 * unchanged so callers can depend on the interface.
 */
using System.Collections.ObjectModel;
using Twitch_Switch.Models;

namespace Twitch_Switch.Promotions
{
    public class PromotionService : IPromotionService
    {
        public Task<ObservableCollection<PromotionModel>> AddPromotionAsync(ObservableCollection<UserGames> userGames)
            => Promotion.AddPromotion(userGames);

        public void RemovePromotion() => Promotion.RemovePromotion();
    }
}
