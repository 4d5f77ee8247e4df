/*
 * Starts the WPF app with a handler that shows any unhandled UI-thread exception in a message box,
 * and defines the server entry that bound views observe. Only IsActive raises change notices, and
 * each one also refreshes Display.
 */
using System;
using System.Windows;

namespace WebProxy.Client
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Marking the exception handled keeps the app running after the message box.
            DispatcherUnhandledException += (s, ex) => { MessageBox.Show(ex.Exception.Message, "Web Proxy"); ex.Handled = true; };
        }
    }

    public class ServerItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string id{get;set;}=Guid.NewGuid().ToString("N");
        public string name{get;set;}="";
        public string host{get;set;}="";
        public int port{get;set;}=443;
        public string scheme{get;set;}="https";
        public string username{get;set;}="";
        public string password{get;set;}="";
        public bool allow_insecure{get;set;}
        private bool _active;
        public bool IsActive{get=>_active;set{_active=value;OnPropertyChanged("IsActive");}}
        /// <summary>
        /// Falls back to host when name is empty, e.g. inactive host h, port 443 gives "○ h
        /// h:443".
        /// </summary>
        public string Display=> (IsActive?"● ":"○ ")+(string.IsNullOrEmpty(name)?host:name)+"  "+host+":"+port;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string n=null)
        {
            PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(n));
            // Also announces Display so its bound text stays current, except when Display itself
            // changed.
            if(n!="Display") PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs("Display"));
        }
        /// <summary>
        /// Copies every setting but gives a fresh id and a suffixed name, so the copy is a separate
        /// entry.
        /// </summary>
        public ServerItem Clone(){return new ServerItem{id=Guid.NewGuid().ToString("N"),name=name+" 副本",host=host,port=port,scheme=scheme,username=username,password=password,allow_insecure=allow_insecure};}
    }
}
