/*
 * Contract for a conversion job that loads a source file into a target path and reports progress
 * and state.
 */
namespace zaltania.SageMCTuner.Lib {
public interface ISBEConvert
{
  int LoadFile(string sourcePath, string targetPath);

  int Stop();

  double GetPosition();

  double GetDuration();

  PlayState GetPlayState();

  void Close();

  long GetSize();

  bool IsAlive();
}
public enum PlayState
{
  None = 0,
  Playing = 1,
  Paused = 2,
  Stopped = 3,
}
}
