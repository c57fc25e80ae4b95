/*
 * Displays a horizontal row of 35x35 icons, one for each kind named in a comma-separated
 * ObjectKinds string such as "photos, music". A static constructor registers the dependency
 * property with a change callback and fills the shared kind-to-image table. Each change rebuilds
 * all child images from scratch.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BRINONOR
{
    public class ObjectKindsControl : StackPanel
    {
        /// <summary>
        /// Registered with ObjectKinds_Changed, so values set through bindings or styles also
        /// rebuild the icons; those values do not pass through the CLR setter.
        /// </summary>
        private static readonly DependencyProperty objectKindsProperty;
        /// <summary>
        /// Keys are matched case-sensitively after trimming. A kind with no key here makes the
        /// dictionary indexer in UpdateImages throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, Uri> objectKindImages = new Dictionary<string, Uri>();
        private const int SIZE = 35;

        static ObjectKindsControl()
        {
            objectKindsProperty =
                    DependencyProperty.Register(
                        "ObjectKinds",
                        typeof(string),
                        typeof(ObjectKindsControl),
                        new PropertyMetadata(
                            new PropertyChangedCallback(ObjectKinds_Changed)));


            objectKindImages["photos"] = new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Photo.png");
            objectKindImages["videos"] = new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Video.png");
            objectKindImages["music"] = new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Music.png");
            objectKindImages["contacts"] = new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Contacts.png");
            objectKindImages["documents"] = new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Document.png");
        }

        public ObjectKindsControl()
        {
            this.Orientation = Orientation.Horizontal;
            this.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            this.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        }

        private static void ObjectKinds_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The property is registered only on this type, so the cast yields this control.
            ObjectKindsControl control = obj as ObjectKindsControl;
            control.UpdateImages();
        }

        public String ObjectKinds
        {
            get { return (string)GetValue(objectKindsProperty); }
            set 
            { 
                SetValue(objectKindsProperty, value);
                UpdateImages();
            }
        }

        private void UpdateImages()
        {
            // Old icons are removed first, so an empty or null value leaves the panel empty.
            this.Children.Clear();

            if (String.IsNullOrEmpty(ObjectKinds))
            {
                return;
            }

            // E.g. "photos, videos" splits into "photos" and " videos", and the Trim below lets
            // the second one match its key.
            String[] kinds = ObjectKinds.Split(',');

            foreach (String kind in kinds)
            {
                Image image = new Image();
                image.Width = SIZE;
                image.Height = SIZE;
                image.Source = new BitmapImage(objectKindImages[kind.Trim()]);
                Children.Add(image);
            }
        }
    }
}
