// Stand-in for the application server's service: one in-memory table per provider name, kept for
// the life of the process, and the login and settings of one session per instance.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KactusBridge.ServiceReference;

namespace AppServerStub
{
    public class AppServerService : IAppServerService
    {
        private class Provider
        {
            public readonly List<object[]> Rows = new List<object[]>();
            public string CommandText;
            public object Params;
        }

        private static readonly ConcurrentDictionary<string, Provider> Providers = new ConcurrentDictionary<string, Provider>();

        private string user;
        private string codProg;
        private object[] empresa;

        private void CheckLogin()
        {
            if (user == null)
            {
                throw new FaultException("login required");
            }
        }

        private Provider Find(string providerName)
        {
            CheckLogin();
            if (!Providers.TryGetValue(providerName, out Provider provider))
            {
                throw new FaultException("unknown provider " + providerName);
            }
            return provider;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            Provider provider = Providers.GetOrAdd(ProviderName, name => new Provider());
            lock (provider)
            {
                provider.Rows.AddRange(((object[])Delta).Cast<object[]>());
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Provider provider = Find(ProviderName);
            object key = Params[0];
            object[] rows;
            lock (provider)
            {
                rows = provider.Rows.Where(r => "".Equals(key) || Equals(r[0], key)).Take(Count > 0 ? Count : int.MaxValue).ToArray<object>();
            }
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Find(ProviderName);
            return Data;
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            // The contract names no known type for this result, so the names travel as one string.
            return string.Join(",", Providers.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Provider provider = Find(ProviderName);
            return new object[] { provider.CommandText, provider.Params };
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Provider provider = Find(ProviderName);
            lock (provider)
            {
                return provider.Rows.FirstOrDefault(r => Equals(r[0], Row));
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Provider provider = Find(ProviderName);
            provider.CommandText = CommandText;
            provider.Params = Params;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = pDataIN[0] as string;
            if (string.IsNullOrEmpty(name))
            {
                pDataOUT = null;
                pStError = "user required";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { name };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            if (string.IsNullOrEmpty(pStCodProg))
            {
                throw new FaultException("program code required");
            }
            codProg = pStCodProg;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(program => (object)(pStCodUsua + "/" + program)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            empresa = pDataIN;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            if (string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pDataOUT = null;
                pStError = "SQL text required";
                return 1;
            }
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }
    }
}
