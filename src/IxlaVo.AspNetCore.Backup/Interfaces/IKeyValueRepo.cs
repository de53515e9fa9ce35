/*
 * Looks up the value stored under a key, typed as T.
 */
namespace IxlaVo.AspNetCore.Interfaces
{
  public interface IKeyValueRepo
  {
    public T GetValue<T>(string key);
  }
}
