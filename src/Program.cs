/*
 * Hosts ChessService at the address from the addr app setting, opens the database, and runs until
 * Enter is pressed, then shuts down the host and the database.
 */
using System;
using System.Configuration;
using System.Runtime.ConstrainedExecution;
using System.ServiceModel;
using System.ServiceModel.Channels;


namespace MultiServer_Chess
{
    class Program
    {
        static void Main(string[] args)
        {
            // App.config 참조
            Uri addr = new Uri(ConfigurationManager.AppSettings["addr"]);
            ServiceHost ServiceHost = new ServiceHost(typeof(ChessService), addr);
            // The host accepts calls before WbDB is opened, so a call that reaches the database in
            // that gap gets the not-connected exception.
            ServiceHost.Open();
            WbDB.Singleton.Open();
            Console.WriteLine("데이터 베이스 연결");
            Console.WriteLine("체스 서비스를 시작합니다. {0}", addr.ToString());
            Console.WriteLine("http://192.168.0.54:9000/GetService");
            Console.WriteLine("멈추시려면 엔터를 눌러주세요..");
            Console.ReadLine();
            
            // 서버 객체 멈춤.
            ServiceHost.Abort();
            ServiceHost.Close();
            WbDB.Singleton.Close();
        }
    }
}
