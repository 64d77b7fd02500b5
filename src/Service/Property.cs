/*
 * Pairs a named setting, grouped by screen and sub-section, with the WPF control that edits it and
 * an apply button that user edits enable. The constructor attaches handlers that depend on the
 * control's exact type. For sliders and combo boxes, a preview mouse or key event sets
 * mUserInteraction. The next value or selection change enables the button only if that flag is
 * set, so changes made from code alone do not enable it.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace Service
{
    public class Property
    {

        private String mScreen;
        private String mSub;
        private String mName;
        private String mType;
        private Control mWidget;
        private Button mApplyButton;
        private Boolean mUserInteraction;


        void Property_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The flag is cleared after every change, so one key or mouse press enables the button
            // for at most one later change.
            if (mUserInteraction)
                mApplyButton.IsEnabled = true;
            mUserInteraction = false;
        }

        void Property_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mUserInteraction)
                mApplyButton.IsEnabled = true;
            mUserInteraction = false;
        }

        void Property_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            mUserInteraction = true;
        }


        void Property_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            mUserInteraction = true;
        }

        void Property_Click(object sender, RoutedEventArgs e)
        {
            mApplyButton.IsEnabled = true;
        }

        void Property_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            mApplyButton.IsEnabled = true;
        }

        void Property_MouseUp(object sender, MouseButtonEventArgs e)
        {
            mApplyButton.IsEnabled = true;
        }

        public Property(String screen, String sub, String name, String type, Control widget, Button button)
        {
            mScreen = screen;
            mSub = sub;
            mName = name;
            mType = type;
            mWidget = widget;
            mApplyButton = button;

            // Without a button no handlers are attached. Types are compared exactly, so a control
            // whose class derives from TextBox, CheckBox, Slider or ComboBox gets no handlers.
            if (button != null)
            {
                if (widget.GetType() == typeof(TextBox))
                {
                    widget.PreviewTextInput += new TextCompositionEventHandler(Property_PreviewTextInput);
                }
                else if (widget.GetType() == typeof(CheckBox))
                {
                    ((CheckBox)widget).Click += new RoutedEventHandler(Property_Click);
                }
                else if(widget.GetType() == typeof(Slider))
                {
                    ((Slider)widget).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Property_ValueChanged);
                    widget.PreviewMouseDown += new MouseButtonEventHandler(Property_PreviewMouseDown);
                    widget.PreviewKeyDown += new KeyEventHandler(Property_PreviewKeyDown);
                    // MouseUp enables the button directly, without checking the interaction flag.
                    widget.MouseUp += new MouseButtonEventHandler(Property_MouseUp);
                }
                else if (widget.GetType() == typeof(ComboBox))
                {
                    ((ComboBox)widget).SelectionChanged += new SelectionChangedEventHandler(Property_SelectionChanged);
                    widget.PreviewMouseDown += new MouseButtonEventHandler(Property_PreviewMouseDown);
                    widget.PreviewKeyDown += new KeyEventHandler(Property_PreviewKeyDown);
                }
            }
        }

        /// <summary>
        /// Joins the two parts with a dot, so sub "video" and name "zoom" give "video.zoom".
        /// </summary>
        public String getSubAndName()
        {
            return mSub + "." + mName;
        }

        public String getScreen()
        {
            return mScreen;
        }

        public Control getObject()
        {
            return mWidget;
        }

        public String getType()
        {
            return mType;
        }
    }
}
