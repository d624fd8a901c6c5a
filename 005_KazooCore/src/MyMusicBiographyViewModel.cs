/*
 * Loads a biography for the browsed datum and exposes its text and an image URI for binding. On
 * initialisation it asks KazooInfo for a biography keyed by the name a subclass supplies, then
 * attaches two watchers whose callbacks update Description and ImageUri and raise property
 * changes. Artwork already on the datum beats the fetched image, and a fetched image URI is
 * written back onto the datum as its Artwork tag. Dispose releases both watchers and then the
 * biography, once only.
 */
using System;
using Peldevio.Kazoo.Info;
using MvvmCross.Platform;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public abstract class MyMusicBiographyViewModel : MediaEndpointBrowseViewModel
    {
        private IArtistBiography iBiography;
        private IDisposable iDescriptionWatcher;
        private string iDescription;
        private IDisposable iImageWatcher;
        /// <summary>
        /// Stays null until the image watcher first fires, unlike iDescription, which starts empty.
        /// </summary>
        private string iImageUri;
        private bool disposed = false;

        public MyMusicBiographyViewModel(IModel aModel)
            : base(aModel)
        {
            iDescription = string.Empty;
        }

        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first; the disposed flag makes any later Dispose(true) release
            // nothing further.
            base.Dispose(disposing);
            if (disposing && !disposed)
            {
                disposed = true;

                if (iDescriptionWatcher != null)
                {
                    iDescriptionWatcher.Dispose();
                    iDescriptionWatcher = null;
                }

                if (iImageWatcher != null)
                {
                    iImageWatcher.Dispose();
                    iImageWatcher = null;
                }

                // The watchers are released before the biography they were created from.
                if (iBiography != null)
                {
                    iBiography.Dispose();
                    iBiography = null;
                }
            }
        }

        public string Description
        {
            get
            {
                return iDescription;
            }
        }

        public string ImageUri 
        {
            get
            {
                return iImageUri;
            }
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();
            // With no datum no biography is requested, so Description stays empty and ImageUri
            // stays null.
            if(iDatum != null)
            {
                ILocalisedTextProvider textProvider = Mvx.Resolve<ILocalisedTextProvider>();
                KazooInfo kazooInfo = KazooInfoFactory.GetInstance(iModel.WatchableThread, iModel.Log, textProvider.Language);
                // The lookup name comes from the subclass, for example the datum's Artist or
                // Composer tag value.
                iBiography = kazooInfo.GetArtistBiography(GetBiographyName(iDatum));

                iDescriptionWatcher = KazooInfoFactory.CreateWatcher<IBiography>(iBiography.Biography, result =>
                    {
                        // A null result clears the text; otherwise anchor tags are stripped before
                        // it is shown.
                        iDescription = result != null ? RemoveLinks(result.Text) : string.Empty;
                        RaisePropertyChanged(() => Description);
                    });

                iImageWatcher = KazooInfoFactory.CreateWatcher<IImage>(iBiography.ProfileImage, result =>
                    {
                        // Artwork already on the datum takes precedence, including artwork this
                        // callback stored on an earlier call.
                        if (iDatum[iModel.TagManager.Container.Artwork] != null)
                        {
                            iImageUri = iDatum[iModel.TagManager.Container.Artwork].Value;
                        }
                        else
                        {
                            iImageUri = result != null ? result.Uri.ToString() : string.Empty;

                            // Only a non-empty URI is cached onto the datum, so a missing image
                            // leaves Artwork unset and a later result can still fill it.
                            if (!string.IsNullOrEmpty(iImageUri))
                            {
                                (iDatum as MediaDatum).Add(iModel.TagManager.Container.Artwork, iImageUri);
                            }
                        }

                        RaisePropertyChanged(() => ImageUri);
                    });
            }
        }

        protected abstract string GetBiographyName(IMediaDatum aMediaDatum);

        /// <summary>
        /// Removes each opening anchor from "&lt;a href=" up to its next "&gt;", then every
        /// "&lt;/a&gt;"; each found tag is replaced everywhere it repeats. Example: "See &lt;a
        /// href='x'&gt;Bob&lt;/a&gt;." becomes "See Bob.". Matching is case-sensitive.
        /// </summary>
        private string RemoveLinks(string aText)
        {
            string text = aText;

            int linkStartIndex = 0;
            while((linkStartIndex = text.IndexOf("<a href=")) != -1)
            {
                int linkEndIndex = text.IndexOf(">", linkStartIndex);

                // An unterminated "<a href=" ends the loop and stays in the text, though closing
                // tags are still removed.
                if(linkEndIndex == -1)
                {
                    break;
                }

                text = text.Replace(text.Substring(linkStartIndex, (linkEndIndex - linkStartIndex) + 1), string.Empty);
            }

            text = text.Replace("</a>", string.Empty);

            return text;
        }

        /// <summary>
        /// Gives code inside the assembly direct access to RemoveLinks.
        /// </summary>
        internal string TestRemoveLinks(string aText)
        {
            return RemoveLinks(aText);
        }
    }
}
