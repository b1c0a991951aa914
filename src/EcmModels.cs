/*
 * Defines the small shared models: an id-and-type reference that the other models use to point at
 * related items, and id-and-name records for folders, files, electronic objects, fields and
 * definitions. It also has detailed rendition and version records, a string value holder and the
 * authentication scheme choices. All of them carry data only.
 */
using System;
using System.Dynamic;
using Newtonsoft.Json;
using static System.Net.Mime.MediaTypeNames;

namespace NORDALIN {
  /// <summary>
  /// A reference used throughout the models: the id of an item plus a type string saying what kind
  /// of item it is.
  /// </summary>
  public class EcmIdAndType {
    public string Id { get; set; }
    public string Type { get; set; }
  }

  public class EcmFolder {
    public string Id { get; set; }
    public string Name { get; set; }
  }

  public class EcmFile {
    public string Id { get; set; }
    public string Name { get; set; }
  }

  public class EcmElectronicObject {
    public string Id { get; set; }
    public string Name { get; set; }
  }

  public class EcmField {
    public string Id { get; set; }
    public string Name { get; set; }
  }

  public class EcmDefinition {
    public string Id { get; set; }
    public string Name { get; set; }
  }

  public class EcmRendition {
    public string Id { get; set; }
    public string Name { get; set; }
    public DateTime? DateCreated { get; set; }
    public EcmIdAndType Instance { get; set; }
    public string FileType { get; set; }

    public int FileSize { get; set; }
    public string Comment { get; set; }

    public EcmIdAndType Definition { get; set; }

    public EcmIdAndType CreatedBy { get; set; }

    public EcmIdAndType Version { get; set; }
    public EcmIdAndType Source { get; set; }
    public string Format { get; set; }
    public string Collection { get; set;}
    public string RenditionType { get; set; }
  }

  public class EcmValue {
    /// <summary>
    /// Every value is held as a string, whatever kind of field it belongs to.
    /// </summary>
    public string Value { get; set; }
  }

  public class EcmVersion {
    public string Id { get; set; }
    /// <summary>
    /// Unlike the other dates here, this one is not nullable, so an unset value reads as
    /// DateTime.MinValue.
    /// </summary>
    public DateTime DateCreated { get; set; }
    public string State { get; set; }
    public string Extension { get; set; }
    public int Revision { get; set; }
    public string VersionLabel { get; set; }
    public string DocVersionName { get; set; }
  }

  /// <summary>
  /// Bearer is 0, so an unset EcmAuthType field defaults to Bearer.
  /// </summary>
  public enum EcmAuthType {
    Bearer,
    Basic,
    Negotiate
  }
}
