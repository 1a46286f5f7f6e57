using System;

namespace TravelGallery {
// One entry in the trash.
public class TrashEntry {
  /// <summary>
  /// Paths for where the item was and where it sits now in the trash.
  /// </summary>
  public string Id, Rel, TrashRel;
  public long Size;
  public DateTime When;
  public string Mode;
}
}
