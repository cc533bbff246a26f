using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace ModemDoctorUSB.Tests {
    /// <summary>
    /// Works a form as a user does: sets its controls and closes each message box it shows,
    /// keeping the text.
    /// </summary>
    public static class FormDriver {
        public static T Get<T>(object owner, string field) {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Runs action; a timer closes every message box shown meanwhile. Returns their texts.
        /// </summary>
        public static List<string> Run(Action action) {
            List<string> texts = new List<string>();
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate {
                foreach (Form form in new ArrayList(Application.OpenForms)) {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null) {
                        texts.Add((string)text.GetValue(form));
                        form.Close();
                    }
                }
            };
            timer.Start();
            try {
                action();
            } finally {
                timer.Stop();
                timer.Dispose();
                // Takes the quit message that Application.Exit leaves, so later dialogs still show.
                Application.DoEvents();
            }
            return texts;
        }
    }
}
