/*
 * Names a kind of link by id and name, with NumLinkBehaviour kept as text.
 */
namespace NORDALIN {
  public class EcmLinkType {
    public string Id { get; set; }
    public string Name { get; set; }

    public string NumLinkBehaviour { get; set; }
  }
}
