/*
 * Holds one user's details as a mutable object derived from ValueObject<User>. Every property
 * setter first stores the new value in its private backing field and then passes the property's
 * own name to Notify, so each change is reported one property at a time.
 */
using ValueObject;

namespace Twitch_Switch_Admin.Model
{
    public class User : ValueObject<User>
    {
        private int _id;
        /// <summary>
        /// The string fields start as null despite their non-nullable type, so reading name or any
        /// other string property before its setter has run returns null.
        /// </summary>
        private string _name = null!;
        private string _date = null!;
        private bool _status;
        private string _location = null!;
        private string _version = null!;
        private string _category = null!;
        private string _uptime = null!;
        private string _url = null!;
        private string _logo = null!;
        private bool _disable;
        private string _preview = null!;
        private string _title = null!;

        public int id
        {
            get { return _id; }
            // The field is written before Notify runs, so anything reacting to "id" already reads
            // the new value; Notify runs even when the value is unchanged.
            set { _id = value; Notify("id"); }
        }

        public string name
        {
            get { return _name; }
            // Each setter passes its own property name as a literal, so renaming a property means
            // changing the matching literal too.
            set { _name = value; Notify("name"); }
        }
        public string date
        {
            get { return _date; }
            set { _date = value; Notify("date"); }
        }
        public bool status
        {
            get { return _status; }
            set { _status = value; Notify("status"); }
        }
        public string location
        {
            get { return _location; }
            set { _location = value; Notify("location"); }
        }
        public string version
        {
            get { return _version; }
            set { _version = value; Notify("version"); }
        }
        public string category
        {
            get { return _category; }
            set { _category = value; Notify("category"); }
        }
        public string uptime
        {
            get { return _uptime; }
            set { _uptime = value; Notify("uptime"); }
        }
        public string url
        {
            get { return _url; }
            set { _url = value; Notify("url"); }
        }
        public string logo
        {
            get { return _logo; }
            set { _logo = value; Notify("logo"); }
        }
        public bool disable
        {
            get { return _disable; }
            set { _disable = value; Notify("disable"); }
        }
        public string preview
        {
            get { return _preview; }
            set { _preview = value; Notify("preview"); }
        }
        public string title
        {
            get { return _title; }
            set { _title = value; Notify("title"); }
        }
    }
}
