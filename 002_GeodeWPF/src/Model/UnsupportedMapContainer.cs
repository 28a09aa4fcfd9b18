/*
 * Wraps a PersistentMapContainer as a container with no data. Its container type, protocol name
 * and persistent parameters come straight from the stored record, while its data type is NONE and
 * its protocol is UNKNOWN. The constructor mirrors the stored children as further instances of
 * this class.
 */
using System.Collections.Generic;
using GeodeWPF.Utils;

namespace GeodeWPF.Model
{
  public class UnsupportedMapContainer : MapContainer
  {
    private readonly PersistentMapContainer pmc;

    public UnsupportedMapContainer(PersistentMapContainer pmc, UnsupportedMapContainerReason reason = UnsupportedMapContainerReason.Unknown)
      : base(pmc)
    {
      this.pmc = pmc;
      this.Reason = reason;
      // Children are wrapped recursively with the same reason, so the whole stored subtree is
      // represented.
      foreach (PersistentMapContainer child in pmc.Children)
      {
        this.AddChildContainer(new UnsupportedMapContainer(child, reason));
      }
    }

    public UnsupportedMapContainerReason Reason { get; }

    public override MapContainerType ContainerType => this.pmc.ContainerType;

    public override MapDataType DataType => MapDataType.NONE;

    public override RemoteProtocol Protocol => RemoteProtocol.UNKNOWN;

    public override string ProtocolName => this.pmc.Protocol;

    /// <summary>
    /// Children can't be modified, and the update and child-validation overrides below do nothing.
    /// </summary>
    public override bool CanModifyChildren => false;

    protected override void UpdateFromData(PersistentMapContainer pmc)
    {
    }

    protected override ICollection<PersistentMapParam> GetPersistentParameters() => this.pmc.Parameters;

    protected override void ValidateChildForAdd(MapContainer child)
    {
    }
  }
}
