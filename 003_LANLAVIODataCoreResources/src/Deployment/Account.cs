namespace LANLAVIO.DataCore.Resources.Deployment
{
  public class Account
  {
    /// <summary>
    /// Account id and display name.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; }
  }
}
