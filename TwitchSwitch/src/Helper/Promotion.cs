/*
 * Picks promoted games from the backend and places one of them into the user's game list. The
 * promotion list is downloaded and filtered once, then cached in promoCollection. Each
 * AddPromotion call takes the next entry round-robin through the shared position cursor and sets
 * it at a popularity derived from the user's games. It also mirrors that entry into the Promogame
 * of the add, dashboard and edit view models. Collection changes go through the WPF dispatcher so
 * they run on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Twitch_Switch.Models;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Helper
{
    public class Promotion
    {
        /// <summary>
        /// Cache of filtered promotions. It is refilled only while empty, so an empty download is
        /// retried on the next call.
        /// </summary>
        static ObservableCollection<PromotionModel> promoCollection = new ObservableCollection<PromotionModel>();
        /// <summary>
        /// Index of the next promotion NextItem hands out, shared by all calls.
        /// </summary>
        private static int position = 0;
        private static async Task<ObservableCollection<PromotionModel>> GetEntrys(ObservableCollection<PromotionModel> entrys, ObservableCollection<UserGames> userGamesCollection)
        {
            await Task.Run(() =>
            {
                try
                {
                    // The passed collection is filled in place, and on any exception the items
                    // gathered so far are returned.
                    entrys.Clear();
                    using var wc = new WebClient();
                    var res = Newtonsoft.Json.JsonConvert.DeserializeObject<ObservableCollection<PromotionModel>>(wc.DownloadString(new Uri("http://203.0.113.10:3003/promotion")));
                    foreach (var item in res)
                    {

                        // Apply promo games that are actually not listed to the user
                        if (userGamesCollection.Any(x => x.application == item.Name))
                        {
                            continue;
                        }

                        if (MainWindowViewModel.MainWindowModel.Location != "nolocation")
                        {
                            // With a location set, an entry is kept only if its comma-separated
                            // Location contains that exact value or is "all". For "de,at", a user
                            // in "at" matches and a user in "fr" does not.
                            if (!item.Location.Split(',').Any(x => x == MainWindowViewModel.MainWindowModel.Location) && item.Location != "all")
                            {
                                continue;
                            }
                        }
                        Application.Current.Dispatcher.Invoke(() => { entrys.Add(item); });

                    }
                    return entrys;
                }
                catch (Exception)
                {
                    return entrys;
                }

            });
            return entrys;
        }

        public static async Task<ObservableCollection<PromotionModel>> AddPromotion(ObservableCollection<UserGames> usergamescollection)
        {
            if (promoCollection.Count == 0)
                promoCollection = await GetEntrys(new ObservableCollection<PromotionModel>(), usergamescollection);
            Debug.WriteLine("Promocount: " + promoCollection.Count.ToString());

            if (promoCollection == null) return promoCollection;
            if (promoCollection.Count == 0)
                return promoCollection;

            var _promo = NextItem(promoCollection);

            if (_promo == null) return promoCollection;

            var index = CalcPosition(usergamescollection);
            Debug.WriteLine("Index: " + index.ToString());
            if (usergamescollection.Count == 0)
                return promoCollection;
            // Only one promo entry is kept. The first call adds it, and later calls overwrite
            // every promo entry with the next promotion.
            if (!usergamescollection.ToList().Any(x => x.promo))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Debug.WriteLine("Adding new promo");
                    usergamescollection.Add(
                        new UserGames()
                        {
                            promo = true,
                            application = _promo.Name,
                            category = _promo.Url,
                            popularity = index,
                            boxArtUrl = _promo.Image
                        });
                });
                
            }



            else
            {
                Debug.WriteLine("refreshing promo");
                foreach (var item in usergamescollection)
                {
                    if (item.promo)
                    {
                        item.application = _promo.Name;
                        item.category = _promo.Url;
                        item.boxArtUrl = _promo.Image;
                        item.popularity = index;

                    }
                }
            }

            AddSinglePromo(_promo);

            // Both view models get the same instance, so later changes through any of them are
            // shared.
            DashboardPageViewModel.Promogame = AddGameViewModel.Promogame;
            EditPageViewModel.Promogame = AddGameViewModel.Promogame;

            return promoCollection;
        }

        private static void AddSinglePromo(PromotionModel _promo)
        {
            if (AddGameViewModel.Promogame == null)
                AddGameViewModel.Promogame = new UserGames();

            AddGameViewModel.Promogame.application = _promo.Name;
            AddGameViewModel.Promogame.boxArtUrl = _promo.Image;
            AddGameViewModel.Promogame.category = _promo.Url;
            AddGameViewModel.Promogame.promo = true;
        }

        public static void RemovePromotion()
        {
            // Only the first promo entry is removed.
            var promoitem = MainPageViewModel.UserGamesCollection.FirstOrDefault(x => x.promo == true);
            if (promoitem == null)
                return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainPageViewModel.UserGamesCollection.Remove(promoitem);
            });
        }

        /// <summary>
        /// Skips promo entries and games without positive popularity, sorts the rest ascending and
        /// returns the fourth-highest. With fewer than five values it returns -1. Example: 10, 20,
        /// 30, 40, 50, 60 gives list[2] = 30.
        /// </summary>
        private static int CalcPosition(ObservableCollection<UserGames> usergamescollection)
        {
            var list = new System.Collections.Generic.List<int>();
            foreach (var item in usergamescollection)
            {
                if (item.popularity > 0)
                {
                    if (item.promo)
                        continue;
                    list.Add(item.popularity);
                }
            }
            list.Sort();
            if (list.Count < 5)
            {
                return -1;
            }
            return list[list.Count - 4];
        }

        /// <summary>
        /// Returns entries in turn and wraps to the start after the last one, so three entries
        /// yield 0, 1, 2, 0. If position is past the end because the collection shrank, it resets
        /// to 0 and returns null for this call.
        /// </summary>
        public static PromotionModel NextItem(ObservableCollection<PromotionModel> collection)
        {
            PromotionModel item = null;
            if (position < collection.Count)
            {
                item = collection[position];
                position = position + 1;
                if (!(position < collection.Count))
                {
                    position = 0;
                }
            }
            else
            {
                position = 0;
            }
            return item;
        }
    }
}
