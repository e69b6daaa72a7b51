/*
 * A step indicator whose TotalCount builds a row of numbered steps with spacers between them, and
 * whose Value marks one step as active. Changing TotalCount rebuilds the view model's step
 * collection and re-applies the current Value. Changing Value updates the active flags and raises
 * a bubbling ValueChanged event carrying the old and new values. Step properties are plain
 * auto-properties, so the only notifications come from EmitUpdate and from the view model's Steps
 * change.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Flasher.UI.Controls
{
    /// <summary>
    /// Interaction logic for Steps.xaml
    /// </summary>
    public partial class Steps : UserControl
    {
        public class Step : PropertyNotifier
        {
            public int Index { get; set; }
            public int ColumnOrder { get; set; }
            public int Label { get; set; }
            public bool IsActive { get; set; }
            public bool IsLast { get; set; }
            public bool IsSpacer { get; set; }


            /// <summary>
            /// Builds 2n-1 items, with a spacer between each pair of steps. For n = 3 it gives
            /// step(Index 0, col 0, label 1), spacer(col 1), step(1, col 2, label 2), spacer(col
            /// 3), and step(2, col 4, label 3, IsLast). For n = 0 it gives an empty collection, and
            /// a negative n makes the list capacity negative, which throws.
            /// </summary>
            public static ObservableCollection<Step> Create(int n)
            {
                var ret = new System.Collections.Generic.List<Step>(n * 2);
                var columnCtr = 0;

                for (var i = 0; i < n; i++)
                {
                    var isLast = i == (n - 1);
                    ret.Add(new Step{ Index = i, ColumnOrder = columnCtr, Label = i + 1, IsLast = isLast});
                    columnCtr++; 
                            
                    if (!isLast)
                    {
                        // Spacers get Index -1, so SetActiveStep with any n of 0 or more leaves
                        // them inactive.
                        ret.Add(new Step{ IsSpacer = true, ColumnOrder = columnCtr, Index = -1});
                        columnCtr++;
                    }
                }

                return new ObservableCollection<Step>(ret);
            }
                    

            /// <summary>
            /// IsActive raises no notification when set, so this call is what refreshes bindings on
            /// it.
            /// </summary>
            public void EmitUpdate()
            {
                OnPropertyChanged(nameof(IsActive));
            }
        }


        public class StepsViewModel : BaseViewModel
        {
            private ObservableCollection<Step> _steps;

            public ObservableCollection<Step> Steps {
                get => _steps;
                set {
                    _steps = value;
                    OnPropertyChanged();
                }
            }


            /// <summary>
            /// Does nothing until Steps has been assigned. An n that matches no Index, such as one
            /// past the last step, leaves every step inactive.
            /// </summary>
            public void SetActiveStep(int n)
            {
                if (_steps == null) return;

                foreach (var step in _steps)
                {
                    step.IsActive = n == step.Index;
                    step.EmitUpdate();
                }

                OnPropertyChanged(nameof(Steps));
            }
        }
        
        /// <summary>
        /// Assigned once in the static constructor. Both int properties default to 0, so their
        /// callbacks fire only once a different value is set.
        /// </summary>
        public static DependencyProperty TotalCountProperty;
        public static DependencyProperty ValueProperty;
        public static readonly RoutedEvent ValueChangedEvent;
        public static readonly DependencyProperty ViewModelProperty;


        public StepsViewModel ViewModel {
            get => (StepsViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }


        public int TotalCount {
            get => (int) GetValue(TotalCountProperty);
            set => SetValue(TotalCountProperty, value);
        }


        public int Value {
            get => (int) GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }


        public event RoutedPropertyChangedEventHandler<int> ValueChanged {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        public Steps()
        {
            InitializeComponent();
            ViewModel = new();
        }


        /// <summary>
        /// Updates the view model before raising the event, so ValueChanged handlers already see
        /// the new active step.
        /// </summary>
        private static void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((Steps)sender).ViewModel.SetActiveStep((int) e.NewValue);
            ((Steps)sender).RaiseEvent(new RoutedPropertyChangedEventArgs<int>((int) e.OldValue, (int) e.NewValue, ValueChangedEvent));
        }


        private static void OnTotalCountChange(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
           
            var stepsView = (Steps)sender;
            var steps = Step.Create((int)e.NewValue);
            
            stepsView.ViewModel.Steps = steps;
            // Re-applies Value because the freshly created steps all start inactive.
            stepsView.ViewModel.SetActiveStep(stepsView.Value);
        }

        static Steps()
        {
            TotalCountProperty = DependencyProperty.Register(
                "TotalCount",
                typeof(int),
                typeof(Steps),
                new FrameworkPropertyMetadata(OnTotalCountChange));

            ValueProperty = DependencyProperty.Register(
                "Value",
                typeof(int),
                typeof(Steps),
                new FrameworkPropertyMetadata(OnValueChanged));

            ValueChangedEvent = EventManager.RegisterRoutedEvent(
                "ValueChanged",
                RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<int>),
                typeof(Steps));
            
            ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(StepsViewModel), typeof(Steps));
        }
    }
}
