/*
 * Shows the newsfeed's current item as a web address and closes itself when there is none. The
 * constructor watches the newsfeed's current item until Dispose. Each new item rebuilds Url, which
 * raises a change for the bound view. The commands close the view, optionally acknowledging the
 * shown item first.
 */
using System;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using Kazoo.Core.Models.Newsfeed;

namespace Kazoo.Core
{
    public class NewsItemViewModel : SuspendableMvxViewModel, IDisposable, IModalViewModel
    {
        /// <summary>
        /// Subscription to the newsfeed's current item, held so Dispose can end it.
        /// </summary>
        private readonly IDisposable iWatcher;
        
        private IModel iModel;
        private string iUrl;
        private IModelNewsItem iNewsItem;

        private bool disposed;

        public NewsItemViewModel(IModel aModel)
        {
            iModel = aModel;
            iWatcher = iModel.Newsfeed.Current.CreateWatcher(current => 
            {
                iNewsItem = current.Value;
                if (current.HasValue)
                {
                    var uri = iNewsItem.Uri;
                    // Adds the extra query parameter with "&" if the address already has a query,
                    // else with "?". For example, "/news/item" becomes
                    // "/news/item?dontcache=<guid>", and "/news/item?id=3" becomes
                    // "/news/item?id=3&dontcache=<guid>".
                    var separator = (uri.IndexOf("?") == -1 ? "?" : "&");
                    // A fresh Guid gives every report a new Url, even for the same address, so the
                    // setter always raises a change.
                    Url = string.Format("{0}{1}dontcache={2}", uri, separator, Guid.NewGuid());
                }
                else
                {
                    Close(this);
                }
            });
        }

        public void Init()
        {
        }
        
        // commands

        public ICommand CommandClose
        {
            get
            {
                return new MvxCommand(() =>
                {
                    iModel.Log.Write("NewsItemViewModel: CommandClose");
                    
                    Close(this);
                });
            }
        }

        public ICommand CommandAcknowledgeAndClose
        {
            get
            {
                return new MvxCommand(() =>
                {
                    iModel.Log.Write("NewsItemViewModel: CommandAcknowledge");
                    
                    // Acknowledges the item the watcher stored last, then reuses the close command
                    // so the close is logged and done the same way.
                    iModel.Newsfeed.Acknowledge(iNewsItem);
                    CommandClose.Execute(null);
                });
            }
        }
        
        // Properties

        public string Url
        {
            get
            {
                return iUrl;
            }

            set
            {
                if (iUrl != value)
                {
                    iUrl = value;
                    RaisePropertyChanged(() => Url);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag turns a second Dispose call into a no-op.
            if (disposing && !disposed)
            {
                disposed = true;
                iWatcher.Dispose();
            }
        }
    }
}
