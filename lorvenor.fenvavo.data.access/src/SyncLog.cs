/*
 * Records one synchronization run with its start time, optional end time, outcome, message, local
 * status and type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace lorvenor.fenvavo.data.access {
  public class SyncLog {
    public int ID { get; set; }
    public String SyncID { get; set; }
    public DateTime SyncStartDateUTC { get; set; }
    /// <summary>
    /// Null while the run has no recorded end.
    /// </summary>
    public DateTime? SyncEndDateUTC { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; }
    public SyncLocalStatus Status { get; set; }
    public SyncType Type { get; set; }
    public string TypeDescription { get; set; }
  }
}
