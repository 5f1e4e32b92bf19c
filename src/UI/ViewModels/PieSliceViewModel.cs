/*
 * Data holder for one pie chart slice: its label, value, percentage, fill brush, and start and
 * sweep angles. A helper raises PropertyChanged using the calling member's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace XPlanner.UI.ViewModels;

 public class PieSliceViewModel : INotifyPropertyChanged
 {
     public string Label { get; set; }
     public double Value { get; set; }
     public double Percentage { get; set; }
     public Brush Fill { get; set; }
     public double StartAngle { get; set; }
     public double SweepAngle { get; set; }

     public event PropertyChangedEventHandler PropertyChanged;

     protected void OnPropertyChanged([CallerMemberName] string name = null) =>
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
 }
