/*
 * Builds a WPF Button whose content is a horizontal StackPanel holding an image followed by a text
 * block, created once in the constructor. The Image and Text properties read and write those
 * children directly, and DisplayType collapses whichever child is not wanted. Both children start
 * visible, matching the ImageAndText default.
 */
namespace Wpf.Controls
{
    using System.Windows; 
    using System.Windows.Media; 
    using System.Windows.Controls; 
    using System.Windows.Markup; 


    public class ImageButton : Button 
    { 
        /// <summary>
        /// Assigned in the constructor and never replaced, so the properties below always act on
        /// the displayed children.
        /// </summary>
        Image image = null; 
        TextBlock textBlock = null; 
        public enum E_DisplayType 
        { 
            Image,
            Text, 
            ImageAndText 
        } 
        private E_DisplayType dType = E_DisplayType.ImageAndText; 
        public ImageButton() 
        { 
            StackPanel sp = new StackPanel(); 
            sp.Orientation = Orientation.Horizontal; 
            image = new Image(); 
            image.Margin = new Thickness(0, 0, 0, 0); 
            sp.Children.Add(image); 
            textBlock = new TextBlock(); 
            // Four units on each side separate the text from the image and the button edge.
            textBlock.Margin = new Thickness(4, 0, 4, 0); 
            sp.Children.Add(textBlock); 
            // Replacing Content later would detach these children while the properties still
            // change them.
            this.Content = sp; 
        } 
        public E_DisplayType DisplayType 
        { 
            set 
            { 
                dType = value; 
                switch (dType) 
                { 
                    case E_DisplayType.Image: 
                        // Collapsed rather than Hidden, so the unused child takes no layout space
                        // and the button sizes to the visible one.
                        textBlock.Visibility = Visibility.Collapsed; 
                        image.Visibility = Visibility.Visible; 
                        break; 
                    case E_DisplayType.Text:
                        textBlock.Visibility = Visibility.Visible; 
                        image.Visibility = Visibility.Collapsed; 
                        break; 
                    case E_DisplayType.ImageAndText: 
                        textBlock.Visibility = Visibility.Visible; 
                        image.Visibility = Visibility.Visible; 
                        break; 
                    // A value outside the enum is still stored and returned by the getter but
                    // changes no visibility.
                    default: 
                        break; 
                } 
            } 
            get { return dType; } 
        } 
        public ImageSource Image 
        { 
            set { image.Source = value; } 
            get{ return image.Source; } 
        } 
        public string Text 
        { 
            set { textBlock.Text = value; } 
            get{ return textBlock.Text; } 
        } 
    } 
} 
