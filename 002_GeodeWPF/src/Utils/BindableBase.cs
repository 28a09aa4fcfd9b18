using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GeodeWPF.Utils
{
  // NOTE During thin-clients transition we moved WPF/GeodeUI code into a separate library.
  //      Thus all WPF's built-in classes became unavailable.
  //      We're left with no choice but to create a bunch of our own worker classes
  //      to avoid the need to modify existing code.

  /// <summary>
  /// A common base class for Model classes to avoid copy-paste boring INotifyPropertyChanged stuff.
  /// Expected to be overriden to allow additional functionality.
  /// </summary>
  [Serializable()]
  public abstract class BindableBase : INotifyPropertyChanged
  {
    /// <summary>
    /// NonSerialized keeps subscribers out of the serialized graph; after deserialization the event
    /// starts with no handlers.
    /// </summary>
    [field: NonSerialized]
    public event PropertyChangedEventHandler PropertyChanged;

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propName = null)
    {
      // Values equal by object.Equals raise no event and return false.
      if (Equals(storage, value))
        return false;

      storage = value;
      OnPropertyChanged(propName);
      return true;
    }

    protected void OnPropertyChanged([CallerMemberName]string propName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
  }
}
