/*
 * Describes a stored document: its identity, audit dates and users, and related items given as
 * id-and-type references. It also holds file details, version and link counters and the lock
 * holder, and ToString gives a readable label.
 */
using System;

namespace NORDALIN {
  public class EcmDocument {
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Nullable, so an absent date stays null rather than reading as DateTime.MinValue.
    /// </summary>
    public DateTime? DateCreated { get; set; }
    public DateTime? DateUpdated { get; set; }
    public EcmIdAndType CreatedBy { get; set; }
    public EcmIdAndType UpdatedBy { get; set; }
    public bool Expanded { get; set; }

    public EcmIdAndType Definition { get; set; }
    public EcmIdAndType Instance { get; set; }
    public EcmIdAndType Owner { get; set; }
    public EcmIdAndType Parent { get; set; }
    public bool IsTemplate { get; set; }
    public string State { get; set; }
    /// <summary>
    /// An int, so sizes above 2,147,483,647 bytes cannot be held.
    /// </summary>
    public int FileSize { get; set; }
    public string Extension { get; set; }
    public int CurrentVersionNumber { get; set; }
    public int LinkCount { get; set; }
    public EcmIdAndType File { get; set; }
    public EcmIdAndType LatestOpenableVersion { get; set; }

    public DateTime? DateFileCreated { get; set; }

    public EcmIdAndType LockedBy { get; set; }

    /// <summary>
    /// For example, Name "Report" and Id "42" give "Report (42)". A null Name gives " (42)".
    /// </summary>
    public override string ToString() {
      return $"{Name} ({Id})";
    }

  }

}
