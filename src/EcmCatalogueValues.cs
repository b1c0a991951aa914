/*
 * Groups field values, each field with its value list, under one catalogue reference.
 */
using System.Collections.Generic;

namespace NORDALIN {
  public class EcmCatalogueValues {
    public EcmIdAndType Catalogue { get; set; }
    public List<EcmFieldValues> FieldValues { get; set; }
  }
}
