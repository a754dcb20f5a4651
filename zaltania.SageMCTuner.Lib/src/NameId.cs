/*
 * Pairs a numeric id with a name; ToString returns the name for display.
 */
namespace zaltania.SageMCTuner.Lib {
public class NameId
{
  public int Id;
  public string Name;

  public NameId(int id, string name)
  {
    this.Id = id;
    this.Name = name;
  }

  public override string ToString() => this.Name;
}
}
