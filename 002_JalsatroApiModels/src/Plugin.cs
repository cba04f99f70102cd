/*
 * One installed plugin as listed in an Installation: name, version, hash, type, bit width,
 * platform and file path.
 */
using System;

namespace Jalsatro.Api.Models {
  [Serializable]
  public class Plugin {
    public string Name { get; set; }
    public string Version { get; set; }
    public string FileHash { get; set; }
    public string Type { get; set; }
    public int Bits { get; set; }
    public string Platform { get; set; }
    public string FilePath { get; set; }
  }
}
