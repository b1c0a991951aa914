/*
 * Describes a link from a source item to a target item, with the exact version of each and the
 * link's type.
 */
namespace NORDALIN {
  public class EcmLink {
    public string Id { get; set; }
    public EcmIdAndType Target { get; set; }
    public EcmIdAndType Source { get; set; }
    public EcmIdAndType TargetVersion { get; set; }
    public EcmIdAndType SourceVersion { get; set; }
    /// <summary>
    /// Holds a full link type record with its name, not a bare id-and-type reference.
    /// </summary>
    public EcmLinkType  LinkType { get; set; }
  }
}
