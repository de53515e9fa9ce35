/*
 * Holds the MySQL connection string that KeyValueRepo opens connections with.
 */
namespace IxlaVo.AspNetCore.Configurations
{
  public class MySqlSettings
  {
    public string ConnectionString { get; set; }
  }
}
