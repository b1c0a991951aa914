/*
 * Pairs one field reference with the list of values it holds.
 */
using System.Collections.Generic;

namespace NORDALIN {
  public class EcmFieldValues {
    public EcmIdAndType Field { get; set; }
    public List<EcmValue> Values { get; set; }
  }
}
