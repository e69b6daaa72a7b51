/*
 * A user control that shows an icon, a title and a description, and places any child elements
 * written inside it in XAML into a host panel from its own markup. The class-level ContentProperty
 * attribute sends XAML content to Children. Children is a read-only dependency property that the
 * constructor points at that panel's collection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using UserControl = System.Windows.Controls.UserControl;

namespace Flasher.UI.Controls
{
    [ContentProperty("Children")]
    public partial class ActionOption : UserControl
    {
        #region Dependency properties

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(DrawingImage), typeof(ActionOption), new PropertyMetadata());

        public DrawingImage Icon {
            get => (DrawingImage) GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }


        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(ActionOption), new PropertyMetadata());

        public string Title {
            get => (string) GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }


        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            "Description", typeof(string), typeof(ActionOption), new PropertyMetadata());
        
        public string Description {
            get => (string) GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }
    
    
        /// <summary>
        /// Registered read-only, so only this class can set it through the key; readers get the
        /// public DependencyProperty from the key's DependencyProperty member.
        /// </summary>
        public static readonly DependencyPropertyKey ChildrenProperty = DependencyProperty.RegisterReadOnly(
            "Children", typeof(UIElementCollection), typeof(ActionOption), new PropertyMetadata());
        
        public UIElementCollection Children
        {
            get => (UIElementCollection)GetValue(ChildrenProperty.DependencyProperty);
            private set => SetValue(ChildrenProperty, value);
        }
        #endregion
        
        public ActionOption()
        {
            InitializeComponent();
            
            // Must come after InitializeComponent, because PART_ActionsHost exists only once the
            // markup is loaded; from then on, adding to Children adds straight into the host
            // panel.
            Children = PART_ActionsHost.Children; 
        }
    }
}
