/*
 * Keeps one arrange-and-sort setting per view: patients list, patient details, all photos and
 * photo import.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace lorvenor.fenvavo.data.access {
  public class UserSettings {

    public int UserSettingId { get; set; }
    public ArrangeAndSortSetting PatientsList { get; set; }
    public ArrangeAndSortSetting PatientDetails { get; set; }
    public ArrangeAndSortSetting AllPhotos { get; set; }
    public ArrangeAndSortSetting ImportPhotos { get; set; }
    /// <summary>
    /// Gives each setting its own new instance, so a freshly built object has no null setting.
    /// </summary>
    public UserSettings() {

      this.PatientDetails = new ArrangeAndSortSetting();
      this.AllPhotos = new ArrangeAndSortSetting();
      this.ImportPhotos = new ArrangeAndSortSetting();
      this.PatientsList = new ArrangeAndSortSetting();
    }
  }
}
