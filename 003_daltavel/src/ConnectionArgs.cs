using System;
using System.Collections.Generic;
using System.Linq;

namespace daltavel
{
    /// <summary>
    /// Values entered on one wizard page, tagged with the page type that produced them.
    /// </summary>
    public class ConnectionArgs : Dictionary<string, string>
    {
        public Type WizardPage { get; private set; }

        public ConnectionArgs(Type pageType)
        {
            WizardPage = pageType;
        }

        public ConnectionArgs(Dictionary<string, string> dict) :
            base(dict)
        {
            // Defaults are tagged with the wizard type, which is not a page type, so RemoveForPage
            // on a page never drops them.
            WizardPage = typeof(ProfileWizard);
        }
    }

    /*
     * ConnectionArgs contains connection arguments for one wizard page
     * ArgumentCollection contains connection arguments for all previous wizard pages
     * The reason for keeping the args in a list is to have access to later initiated args
     * which would otherwise be overwritten by earlier initiated args in a simple dictionary
     */
    public class ArgumentCollection
    {
        private List<ConnectionArgs> collection = new List<ConnectionArgs>();

        public ArgumentCollection() { }

        public ArgumentCollection(Dictionary<string, string> defaults)
        {
            collection.Add(new ConnectionArgs(defaults));
        }
        
        public bool HasArgument(string key)
        {
            return collection.Any(dict => dict.ContainsKey(key));
        }

        public string this[string key]
        {
            get
            {
                // Throws when no page supplied the key, so callers check HasArgument first; the
                // last page to supply the key wins.
                return collection.Last(dict => dict.ContainsKey(key))[key];
            }
            private set { }
        }

        public Dictionary<string, string> Flatten()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Walking newest first and keeping the first value seen makes later pages override
            // earlier ones and the defaults.
            foreach (ConnectionArgs dict in collection.Reverse<ConnectionArgs>())
            {
                foreach (var entry in dict)
                {
                    if (!result.ContainsKey(entry.Key))
                    {
                        result[entry.Key] = entry.Value;
                    }
                }
            }
            return result;
        }

        public void RemoveForPage(Type page)
        {
            bool hasPage = collection.Any(args => args.WizardPage == page);
            if(hasPage)
            {
                collection = collection.Where(args => args.WizardPage != page).ToList();
            }
        }

        public void Push(ConnectionArgs newArgs)
        {
            // Revisiting a page drops its old entry, so the new values move to the end and take
            // precedence over every earlier page.
            RemoveForPage(newArgs.WizardPage);
            collection.Add(newArgs);
        }
    }
}
