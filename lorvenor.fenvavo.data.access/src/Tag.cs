/*
 * A named tag linked to a collection of patient images.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;


namespace lorvenor.fenvavo.data.access {
  public class Tag {

    public int TagId { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Only code in this assembly may assign the collection.
    /// </summary>
    public ICollection<PatientImage> Images { get; internal set; }

  }
}
