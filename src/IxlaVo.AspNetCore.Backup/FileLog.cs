/*
 * Data record of a date and a path, both marked required for validation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IxlaVo.AspNetCore.Services.Backup
{
  public class FileLog
  {
    [Required] public DateTime Date { get; set; }
    [Required] public string Path { get; set; }
  }
}
