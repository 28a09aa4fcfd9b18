/*
 * Base class for WFS map containers. Each container is not tile based and has a download size
 * fixed at 1, and its children come only from the server, so adding a child through the public
 * interface always throws.
 */
using System;
using System.Drawing;

using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WebUtils;

namespace GeodeWPF.WFS {
   [Serializable]
   public abstract class WFSMapContainer : MapContainer {

      protected WFSMapContainer(string title) :
         base(title) { }

      protected WFSMapContainer(PersistentMapContainer pmc) :
         base(pmc) { }

      /// <summary>
      /// Nothing beyond the base state is restored from persisted data at this level.
      /// </summary>
      protected override void UpdateFromData(PersistentMapContainer pmc) { }

      public override int MinDownloadSize => 1;

      public override int MaxDownloadSize => 1;

      public override bool IsTileBased => false;

      public override bool CanModifyChildren => false;

      protected override void ValidateChildForAdd(MapContainer child) {
         throw new InvalidOperationException("Unable to modify children of this container through the public interface.  Children must be loaded from the server.");
      }

      #region IMapContainer

      public override RemoteProtocol Protocol => RemoteProtocol.WFS;

      public virtual Size MaxDataRequestSize => new Size();

      #endregion

   }

}
