/*
 * Holds app settings: each new instance gets a random GUID string as InstallId, settable only
 * here, while the credential properties start unset.
 */
using System;

namespace Kazoo.Core
{
   public class Settings
   {
      public Settings()
      {
         InstallId = Guid.NewGuid().ToString();
      }

      public string InstallId { get; private set; }
      public string TidalUsername { get; set; }
      public string TidalPassword { get; set; }
      public bool TidalDefaultCredentials { get; set; }
      public string QobuzUsername { get; set; }
      public string QobuzPassword { get; set; }
      public bool QobuzDefaultCredentials { get; set; }
   }
}
