/*
 * Callback shapes for loading: parameterless start and finish, and an error that carries a
 * message.
 */
namespace DominaCloud
{
   public delegate void loadStarted();
   public delegate void loadFinished();
   public delegate void loadError(string message);
}
