/*
 * Gives WPF windows persistent placement. An EWindow loads an EWindowSetting from an XML file at
 * construction and binds its size, position, state and sizing mode two-way to that object once
 * initialized. When the window closes, the object is saved back to the same file. If no saved
 * setting is read, the initial or default setting is used and the window may size to its content
 * on first show. WindowStateValidationRule keeps a minimized state from being copied into the
 * setting.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.IO;
using System.Windows.Data;
using System.Windows.Controls;
using System.Globalization;
using System.Diagnostics;
using System.Reflection;
using jp.torlatix.ex;

namespace jp.torlatix.ui
{
    public class EWindow : Window
    {
        /// <summary>
        /// The binding paths in initializeSettingBinding start from this property, so the
        /// constructor must assign it before Initialized fires.
        /// </summary>
        public EWindowSetting WindowSetting
        {
            get;
            private set;
        }

        public EWindow()
            : this(null)
        {
        }

        public EWindow(EWindowSetting InitialSetting)
            : this(InitialSetting, null)
        {
        }

        public EWindow(EWindowSetting InitialSetting, string filePath)
        {
            if (filePath == null)
            {
                var entryAssembly = Assembly.GetEntryAssembly();
                // The company and product names come from the entry assembly's file version
                // resource, so each application gets its own folder.
                var info = FileVersionInfo.GetVersionInfo(entryAssembly.Location);
                var folderPath =
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar +
                    info.CompanyName + Path.DirectorySeparatorChar +
                    info.ProductName + Path.DirectorySeparatorChar +
                    "Setting" + Path.DirectorySeparatorChar +
                    "EWindowSetting" + Path.DirectorySeparatorChar;
                // The file is named after the runtime type, so each subclass gets its own file:
                // MainWindow becomes MainWindowSetting.xml, and a class named Main also becomes
                // MainWindowSetting.xml.
                var fileName = GetType().Name;
                if (fileName.EndsWith("Window"))
                {
                    fileName = fileName + "Setting";
                }
                else
                {
                    fileName = fileName + "WindowSetting";
                }
                filePath = folderPath + fileName + ".xml";
            }

            var file = new FileInfo(filePath);
            // Any read error is swallowed, leaving WindowSetting null so the defaults below take
            // over.
            if (file.Exists)
            {
                //XMLファイルが読めなかったら、例外が怖いので、一旦、無視して起動を継続しようかと思います。
                try
                {
                    WindowSetting = (EWindowSetting)EXMLSerializer.loadXML(file, typeof(EWindowSetting));
                }
                catch (Exception)
                {
                }
            }

            if (WindowSetting == null)
            {
                WindowSetting = InitialSetting ?? new EWindowSetting();
                this.Initialized += (sender, e) =>
                {
                    // This handler is added before the binding handler below, so it runs first and
                    // sees only sizes set in XAML. If neither size is set, the setting asks for
                    // WidthAndHeight, which the binding then applies.
                    if (Double.IsNaN(this.Width) && Double.IsNaN(this.Height))
                    {
                        WindowSetting.SizeToContent = SizeToContent.WidthAndHeight;
                    }
                };
                // After the first layout, switching back to Manual lets the user resize the
                // window, and Manual is the mode that gets saved.
                this.Loaded += (sender, e) => { this.SizeToContent = SizeToContent.Manual; };
            }

            this.Initialized += (sender, e) => { initializeSettingBinding(); };

            // Saves to the same path used for loading, so the next window of this type reads the
            // values back.
            this.Closed += (sender, e) => { EXMLSerializer.saveXML(new FileInfo(filePath), this.WindowSetting); };
        }

        private void initializeSettingBinding()
        {
            // 設定値のバインディング。
            var assoc = new Dictionary<string, DependencyProperty>(){
                {"WindowSetting.Width", FrameworkElement.WidthProperty},
                {"WindowSetting.Height", FrameworkElement.HeightProperty},
                {"WindowSetting.Left", Window.LeftProperty},
                {"WindowSetting.Top", Window.TopProperty},
                {"WindowSetting.SizeToContent", Window.SizeToContentProperty},
            };
            // With Source set to the window itself, each property takes its start value from
            // WindowSetting and writes user changes back to it.
            foreach (var pair in assoc)
            {
                var binding = new Binding(pair.Key);
                binding.Source = this;
                binding.Mode = BindingMode.TwoWay;
                this.SetBinding(pair.Value, binding);
            }

            {
                var binding = new Binding("WindowSetting.WindowState");
                binding.Source = this;
                binding.Mode = BindingMode.TwoWay;
                // Minimized fails validation on the way to the source, so the setting keeps the
                // last non-minimized state and a reopened window never starts minimized.
                binding.ValidationRules.Add(new WindowStateValidationRule());
                this.SetBinding(Window.WindowStateProperty, binding);
            }
        }
    }

    /// <summary>
    /// Plain data object written to the XML file; NaN sizes and positions mean unset, which WPF
    /// treats as automatic size and system-chosen placement.
    /// </summary>
    public class EWindowSetting
    {
        public double Width { get; set; }

        public double Height { get; set; }

        public double Left { get; set; }

        public double Top { get; set; }

        public WindowState WindowState { get; set; }

        public SizeToContent SizeToContent { get; set; }

        public EWindowSetting()
        {
            this.Width = Double.NaN;
            this.Height = Double.NaN;
            this.Left = Double.NaN;
            this.Top = Double.NaN;
            this.WindowState = WindowState.Normal;
            this.SizeToContent = SizeToContent.Manual;
        }
    }

    public class WindowStateValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var wstate = (WindowState)value;
            // Only Minimized fails; Normal and Maximized pass unchanged.
            if (wstate == WindowState.Minimized)
            {
                return new ValidationResult(false, "WindowStateが最小化状態です。");
            }
            else
            {
                return new ValidationResult(true, null);
            }
        }
    }
}
