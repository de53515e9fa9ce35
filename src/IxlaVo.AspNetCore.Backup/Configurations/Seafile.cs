/*
 * Settings for the Seafile server: its URL, login, password and library name.
 */
namespace IxlaVo.AspNetCore.Configurations
{
  public class Seafile
  {
    public string Url { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public string Library { get; set; }
  }
}
