/*
 * Pairs an alias id and name with the Original item's id-and-type reference.
 */
using System.Security.Cryptography;

namespace NORDALIN {
  public class EcmAlias {
    public string Id { get; set; }
    public string Name { get; set; }
    public EcmIdAndType Original { get; set; }
  }
}
