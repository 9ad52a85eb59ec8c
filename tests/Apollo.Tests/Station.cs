using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Apollo.Tests
{
    /// <summary>
    /// The program's window, shown, with its home directory in a fresh temporary folder; used as a
    /// user uses it: find a control by name, set it, click.
    /// </summary>
    sealed class Station : IDisposable
    {
        public readonly main_form form = new main_form();

        public Station()
        {
            form.g.set_home_directory(TestHome.make_globals().get_home_directory());
            form.Show();
            Application.DoEvents();
        }

        public T find<T>(string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        public string text(string name)
        {
            return find<Control>(name).Text;
        }

        /// <summary>Shows the tab that holds the control, as a user would before using it.</summary>
        public T show<T>(T control) where T : Control
        {
            for (Control c = control; c != null; c = c.Parent)
            {
                if (c is TabPage) { ((TabControl)c.Parent).SelectedTab = (TabPage)c; }
            }
            Application.DoEvents();
            return control;
        }

        /// <summary>Clicks the button; returns the text of a message box it showed (closed), or null.</summary>
        public string click(string name)
        {
            Button button = show(find<Button>(name));
            return close_message_box(() => { button.PerformClick(); Application.DoEvents(); });
        }

        public void connect(string transport)
        {
            find<ComboBox>("transport_cb").SelectedItem = transport;
            Assert.Null(click("connect_button"));
        }

        public void write_wireless_device_list()
        {
            File.WriteAllText(new core_class().get_file_name(form.g, "Inventory", "wireless device list", "csv", false), "127.0.0.1,5005\n");
        }

        /// <summary>Pumps the window's messages until the condition holds.</summary>
        public void wait_for(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
        }

        private string close_message_box(Action action)
        {
            string message = null;
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                {
                    message = box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                                 .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box))
                                 .FirstOrDefault(v => !string.IsNullOrEmpty(v) && v != box.Text) ?? box.Text;
                    box.Close();
                    timer.Stop();
                }
            };
            timer.Start();
            action();
            timer.Stop();
            return message;
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
        }
    }
}
