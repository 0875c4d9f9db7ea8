/*
 * Puts one rotating promotion entry into the user's game list. AddPromotion fetches the promotion
 * list only while promoCollection is empty. It keeps entries whose name is not already a user game
 * and whose location fits. It then takes the next entry from a static round-robin position, gives
 * it a popularity derived from the other games, and copies it into the static Promogame of three
 * view models. RemovePromotion takes the promo row back out of the main page's collection.
 * Collection changes run through the WPF dispatcher, so they happen on the UI thread.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Net.Http;
using Twitch_Switch.Models;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Promotions
{
    public class Promotion
    {
        /// <summary>
        /// Cached fetch result. While it is empty, each AddPromotion call fetches again, so an
        /// empty or failed download is retried on the next call.
        /// </summary>
        static ObservableCollection<PromotionModel> promoCollection = new();
        private static readonly HttpClient _http = new();

        /// <summary>
        /// Clears the given collection, downloads the promotion JSON and adds each promotion that
        /// passes both filters. If an exception occurs, it returns whatever was added before the
        /// failure.
        /// </summary>
        private static async Task<ObservableCollection<PromotionModel>> GetEntrys(ObservableCollection<PromotionModel> entrys, ObservableCollection<UserGames> userGamesCollection)
        {
            try
            {
                entrys.Clear();
                string jsonString = await _http.GetStringAsync(Helper.ServerAddress.Backend("https://promotions.example/api/promotion"));
                ObservableCollection<PromotionModel> promotions = JsonConvert.DeserializeObject<ObservableCollection<PromotionModel>>(jsonString);

                foreach (PromotionModel promotion in promotions)
                {
                    // Skips promotions for a game the user already has, matched by application
                    // name.
                    if (!userGamesCollection.Any(x => x.application == promotion.Name))
                    {
                        // The value "nolocation" turns the location filter off.
                        if (MainWindowViewModel.Instance.Location != "nolocation")
                        {
                            // A promotion passes if its Location is "all" or its comma-separated
                            // list holds the current location exactly. With current "DE", the list
                            // "AT,DE" passes but "AT, DE" fails, because splitting yields " DE"
                            // with a leading space.
                            if (!promotion.Location.Split(',').Any(x => x == MainWindowViewModel.Instance.Location) && promotion.Location != "all")
                                continue;
                        }

                        System.Windows.Application.Current.Dispatcher.Invoke(() => { entrys.Add(promotion); });
                    }
                }
            }
            catch { }

            return entrys;
        }

        public static async Task<ObservableCollection<PromotionModel>> AddPromotion(ObservableCollection<UserGames> usergamescollection)
        {
            // Once the cache holds entries, later calls reuse it and never refetch, so the
            // rotation runs over the first successful download.
            if (promoCollection.Count == 0)
                promoCollection = await GetEntrys(new ObservableCollection<PromotionModel>(), usergamescollection);

            if (promoCollection == null)
                return promoCollection!;

            if (promoCollection.Count == 0)
                return promoCollection;

            // Advances the shared rotation, so each call shows the following promotion.
            var item = NextItem(promoCollection);

            // NextItem gives null when its stored position is past the end. It then resets the
            // position, so the next call starts from the first entry.
            if (item == null)
                return promoCollection;

            // Computed before the empty check below. It is -1 when fewer than five non-promo games
            // have a positive popularity.
            int index = CalcPosition(usergamescollection);

            // An empty game list gets no promo row, although the rotation has already advanced.
            if (usergamescollection.Count == 0)
                return promoCollection;

            // Adds one promo row if none exists. Otherwise it rewrites every existing promo row in
            // place, which keeps the row object and its place in the collection.
            if (!usergamescollection.ToList().Any(x => x.promo))
            {
                // The row reuses fields: category carries the promotion URL and popularity carries
                // the computed position.
                System.Windows.Application.Current.Dispatcher.Invoke(() => { usergamescollection.Add(new UserGames() { promo = true, application = item.Name, category = item.Url, popularity = index, boxArtUrl = item.Image }); });
            }
            else
            {
                foreach (var game in usergamescollection)
                {
                    if (game.promo)
                    {
                        game.application = item.Name;
                        game.category = item.Url;
                        game.boxArtUrl = item.Image;
                        game.popularity = index;
                    }
                }
            }

            // Fills AddGameViewModel.Promogame first. The next two lines then hand that same
            // object reference to the dashboard and edit view models.
            AddSinglePromo(item);
            DashboardPageViewModel.Promogame = AddGameViewModel.Promogame;
            EditPageViewModel.Promogame = AddGameViewModel.Promogame;

            return promoCollection;
        }

        /// <summary>
        /// Creates the shared Promogame object on first use, then overwrites its fields. Popularity
        /// is not set here.
        /// </summary>
        private static void AddSinglePromo(PromotionModel item)
        {
            if (AddGameViewModel.Promogame == null)
                AddGameViewModel.Promogame = new();

            AddGameViewModel.Promogame.application = item.Name;
            AddGameViewModel.Promogame.boxArtUrl = item.Image;
            AddGameViewModel.Promogame.category = item.Url;
            AddGameViewModel.Promogame.promo = true;
        }

        /// <summary>
        /// Removes only the first promo row found in the main page's collection. It does nothing
        /// when there is none.
        /// </summary>
        public static void RemovePromotion()
        {
            var promoitem = MainPageViewModel.UserGamesCollection.FirstOrDefault(x => x.promo);

            if (promoitem == null)
                return;

            System.Windows.Application.Current.Dispatcher.Invoke(() => { MainPageViewModel.UserGamesCollection.Remove(promoitem); });
        }

        /// <summary>
        /// Collects positive popularity values from non-promo games, sorts them ascending and
        /// returns the fourth-largest. For example, 7,3,9,1,5 sorts to 1,3,5,7,9, and index 5-4=1
        /// gives 3. Fewer than five values give -1.
        /// </summary>
        private static int CalcPosition(ObservableCollection<UserGames> usergamescollection)
        {
            List<int> ints = [];

            foreach (var item in usergamescollection)
            {
                if (item.popularity > 0  && !item.promo) //1..n
                    ints.Add(item.popularity);
            }

            ints.Sort();

            if (ints.Count < 5)
                return -1;

            return ints[ints.Count - 4];
        }

        /// <summary>
        /// Rotation index shared by every NextItem caller. It persists across calls and is not
        /// reset when the list is fetched again.
        /// </summary>
        static int position = 0;

        /// <summary>
        /// Returns the entry at position and advances it, wrapping to 0 after the last entry. With
        /// three entries, successive calls return indexes 0,1,2,0,… An empty collection yields null
        /// and resets the position to 0.
        /// </summary>
        public static PromotionModel? NextItem(ObservableCollection<PromotionModel> collection)
        {
            PromotionModel? result = null;

            if (position < collection.Count)
            {
                result = collection[position];
                position++;
                if (position >= collection.Count)
                    position = 0;
            }
            else
            {
                position = 0;
            }

            return result;
        }
    }
}
