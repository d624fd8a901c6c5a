/*
 * Records which news campaigns have been acknowledged. It keeps the id list from the app settings
 * in memory and reassigns it to the settings property each time a new id is added. Duplicate ids
 * are ignored, and lookups read only the in-memory list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace Kazoo.Core.Models.Newsfeed
{
    public class NewsfeedStorage : INewsfeedStorage
    {
        readonly AppSettings iSettings;
        readonly List<uint> iAcknowledged;

        public NewsfeedStorage(AppSettings aSettings)
        {
            iSettings = aSettings;
            iAcknowledged = iSettings.AcknowledgedNewsCampaigns;
        }

        public void Acknowledge(uint aCampaignId)
        {
            if (!iAcknowledged.Contains(aCampaignId))
            {
                iAcknowledged.Add(aCampaignId);
                iSettings.AcknowledgedNewsCampaigns = iAcknowledged;
            }
        }

        public bool IsAcknowledged(uint aCampaignId)
        {
            return (iAcknowledged.Contains(aCampaignId));
        }
    }
}
