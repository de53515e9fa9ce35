/*
 * Reads values from the MySQL keyvalue table by key and deserializes their JSON into the requested
 * type. The raw JSON is kept in the memory cache under "keyvalue:" plus the key, so later calls
 * for that key skip the database.
 */
using System.Text.Json;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace IxlaVo.AspNetCore.Services.KeyValue
{
  public class KeyValueRepo : IKeyValueRepo
  {
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    private readonly IOptions<MySqlSettings> _mysql;
    private readonly IMemoryCache _cache;

    public KeyValueRepo(IOptions<MySqlSettings> mysql, IMemoryCache cache)
    {
      _mysql = mysql;
      _cache = cache;
    }

    public T GetValue<T>(string key)
    {
      if (!_cache.TryGetValue("keyvalue:" + key, out string json))
      {
        using (var connection = new MySqlConnection(_mysql.Value.ConnectionString))
        {
          connection.Open();
          using (var command = new MySqlCommand("SELECT `value` FROM keyvalue WHERE `key` = @key", connection))
          {
            command.Parameters.AddWithValue("@key", key);
            json = command.ExecuteScalar() as string;
          }
        }

        // A missing row or a NULL value yields default(T), which is null for classes, and is not
        // cached, so the next call queries again.
        if (json == null) return default;
        _cache.Set("keyvalue:" + key, json);
      }

      // Web defaults match property names case-insensitively, so JSON written with PascalCase
      // names still binds.
      return JsonSerializer.Deserialize<T>(json, JsonOptions);
    }
  }
}
