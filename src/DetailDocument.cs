/*
 * Empty model class that exposes a PropertyChanged event but never raises it itself.
 */
using Microsoft.Maui.Controls;
using System.ComponentModel;
using Microsoft.Maui.Graphics;

namespace ZennoRa
{
    public class DetailDocument : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        public DetailDocument()
        {
  
        }
    }
}
