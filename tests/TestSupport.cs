using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Every listener binds port 5050, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELLERIX.Tests
{
    internal static class Mibezo
    {
        private static readonly HttpClient Client = new HttpClient();

        static Mibezo()
        {
            Client.DefaultRequestHeaders.ConnectionClose = true;
            Client.Timeout = TimeSpan.FromSeconds(15);
        }

        public static HttpResponseMessage Send(HttpMethod method, string body = null) =>
            Client.SendAsync(new HttpRequestMessage(method, "http://localhost:5050/mibezo/")
            {
                Content = body == null ? null : new StringContent(body)
            }).Result;

        public static string Post(string body) => Send(HttpMethod.Post, body).Content.ReadAsStringAsync().Result;
    }

    internal static class Ui
    {
        [ThreadStatic] private static List<string> _texts;

        /// <summary>
        /// Closes each message box that opens on the calling thread (MessageBox.Show is modal under
        /// Mono) and returns a new list that their texts are added to from now on.
        /// </summary>
        public static List<string> CloseMessageBoxes()
        {
            if (_texts == null)
            {
                var timer = new Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
                    {
                        _texts.Add(Field<string>(box, "msgbox_text"));
                        box.Close();
                    }
                };
                timer.Start();
            }
            return _texts = new List<string>();
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }
}
