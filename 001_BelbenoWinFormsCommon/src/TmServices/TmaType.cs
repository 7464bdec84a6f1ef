/*
 * Named integer codes, with Unknown as zero, which is also the default value.
 */
namespace Belbeno.WinForms.Common.TmServices {

  public enum TmaType {
    Unknown = 0,
    Status = 1,
    Analog = 2,
    Accum = 3,
    GensourcePState = 4,
  }
}
