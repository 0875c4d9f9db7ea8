/*
 * Checks an address for reachability by sending ICMP echo requests from background tasks and
 * reports changes through the Internet and Retry events. The constructor fires one ping right away
 * and hooks the timer so each tick pings again, but the timer only runs after Start or a failed
 * ping. Repeated exceptions stop the timer and signal that a manual Reconnect is possible.
 */
using System;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace InternetPing
{
    public class InternetPing
    {

        /// <summary>
        /// One Ping instance is shared by the constructor task, the timer ticks and Reconnect.
        /// </summary>
        System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();

        System.Timers.Timer CheckInternetTimer = new System.Timers.Timer(20000.00);



        private bool isConnected = false;
        private bool canRetry = false;

        private int count = 0;
        private byte[] buffer = Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
        /// <summary>
        /// Starts as true while isConnected is false, so the first successful reply still raises
        /// Internet(true).
        /// </summary>
        bool oldvalue = true;


        public bool IsConnected { get => isConnected;
            // Raises Internet on every assignment, even when the value is unchanged.
            private set
            {
                isConnected = value;
                OnInternet(value);
            }
        }



        public bool CanRetry {
            get
            {

                return canRetry;
            }
            // Raises Retry on every assignment, so each ping attempt reports false first.
            set
            {
                canRetry = value;
                OnRetry(value);
            }

        }

        public event Action<bool> Internet;
        protected virtual void OnInternet(bool connected)
        {

            Internet?.Invoke(connected);
        }

        public event Action<bool> Retry;
        protected virtual void OnRetry(bool canRetry)
        {
            Retry?.Invoke(canRetry);
        }



        string _address = string.Empty;

        /// <summary>
        /// The ping and the timer handler run on pool threads, so both events fire off the caller's
        /// thread.
        /// </summary>
        public InternetPing(string address)
        {
            _address = address;
            Task.Run(() =>
            {
                Ping(address);
            });

            CheckInternetTimer.Elapsed += delegate (object sender, ElapsedEventArgs e)
            {
                Task.Run(() =>
                {
                    Ping(address);
                });



            };

        }

        /// <summary>
        /// Sends a single ping and leaves the timer stopped or running as it was.
        /// </summary>
        public void Reconnect()
        {
            Task.Run(() =>
            {
                Ping(_address);
            });
        }

        private void Ping(string address)
        {
            try
            {

                CanRetry = false;

                // Waits up to 1000 ms with the 32-byte payload; a reply that fails without an
                // exception goes on to set IsConnected to false.
                PingReply reply = pingSender.Send(address, 1000, buffer);

                // Once a connection has been reported, later successful pings stop here without
                // raising Internet again; a failed reply or an exception from Send sets it to false.
                if (IsConnected == oldvalue && oldvalue == true && reply.Status == IPStatus.Success)
                {
                    return;
                }

                IsConnected = reply.Status == IPStatus.Success;
                CheckInternetTimer.Interval = 5000;

                Console.WriteLine("Internet Connected....");

                oldvalue = IsConnected;
            }
            catch(Exception)
            {
                IsConnected = false;
                Console.WriteLine("No Internet Connection....");
                CanRetry = false;
                CheckInternetTimer.Start();
                CheckInternetTimer.Interval = 20000;
                Console.WriteLine("Timer Interval: " + CheckInternetTimer.Interval.ToString());

                // Exceptions move count 0→1→2, and the third one stops the timer, raises
                // Retry(true) and leaves count at 1; successful pings never reset count.
                if (count == 2)
                {
                    Console.WriteLine("Internet Check Timer Stopped!");
                    CheckInternetTimer.Stop();
                    CheckInternetTimer.Interval = 20000;
                    count = 0;
                    CanRetry = true;
                }

                count++;
                oldvalue = IsConnected;

            }


        }

        public void Start()
        {
            CheckInternetTimer.Start();
        }

    }
   
}
