/*
 * Exposes to COM a class that forwards each call to a WCF service channel and turns most failures
 * into a COMException. Set_Appserver must run before any other call, because com stays null until
 * it builds the channel from the stored host and port. ProgramLogin records its input so that
 * InicializaServer can later rebuild the channel and log in again with the same data. Several
 * methods catch CommunicationException, reconnect through InicializaServer and repeat the call
 * once. AS_GetRecords also does this on timeouts. DBNull and single values from COM are reshaped
 * into the object[] the service contract expects.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;

namespace KactusBridge
{
    /// <summary>
    /// AutoDual makes COM generate a class interface from every public method here, so callers can
    /// reach them through the ProgId by early or late binding.
    /// </summary>
    [Guid("491525CD-83BF-48F1-A06F-DB4787BB1167"), ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true), ProgId("KNmKmotoBD.KNmKmoto")]
    public class AppServerBridge : IAppServerBridge, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// The WCF proxy all operations go through. It is cast to IClientChannel for Abort and
        /// Close, and Set_Appserver replaces it on each connect or reconnect.
        /// </summary>
        private KactusBridge.ServiceReference.IAppServerService com;

        /// <summary>
        /// Input of the last ProgramLogin, kept so InicializaServer can replay the same login on a
        /// new channel. The two fields below receive that replay's outputs.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Host and port from the last Set_Appserver, reused by InicializaServer when it
        /// reconnects.
        /// </summary>
        private string g_host;
        private string g_port;
        /// <summary>
        /// User-facing text appended to the exception type name for timeouts and, in some methods,
        /// for communication errors.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        public AppServerBridge()
        {

        }

        /// <summary>
        /// Rebuilds the channel and replays the stored login. It throws only when the login returns
        /// 1. A communication or timeout failure inside ProgramLogin returns 0 instead, so no
        /// exception is thrown here and the caller's retry runs on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Retries once after reconnecting on communication errors. A timeout is not retried, since
        /// the server may already have applied the delta. A second failure inside the catch block
        /// is not caught here and reaches the COM caller unchanged.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object tm = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, which interop marshals to a COM null
                // variant.
                return tm == null ? DBNull.Value : tm;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this catch must stay
                // ahead of that one. Otherwise a fault sent by the service would trigger a
                // reconnect and a repeated call.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // The retry is unguarded by this try. A failure in the reconnect or the second
                // call propagates as it is raised.
                InicializaServer();
                object tm = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return tm == null ? DBNull.Value : tm;
            }
            catch (TimeoutException ex)
            {
                // The type name and Message are joined with no separator between them.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// The contract takes Params as object[], so COM input is reshaped first. For example,
        /// DBNull becomes "" and then { "" }; a scalar 5 becomes { 5 }; an object[] is passed
        /// through as is. A null CommandText is sent as "".
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }

            if (Params is DBNull)
            {
                Params = "";
            }
            object[] listParams;
            if (Params is Object[])
            {
                listParams = (object[])Params;
            }
            else
            {
                listParams = new object[] { Params };
            }
            try
            {
                object datos = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref listParams, ref OwnerData);
                // Params is reset to "" after a successful call, so the COM caller gets an empty
                // string back. The server's returned parameters in listParams are not copied to
                // it.
                Params = "";
                return datos;
            }

            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object datos = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref listParams, ref OwnerData);
                Params = "";
                return datos;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates, a timeout here also reconnects and reads again, since
                // fetching records does not change server data.
                InicializaServer();
                object datos = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref listParams, ref OwnerData);
                Params = "";
                return datos;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object[]. DBNull is sent as { "" }. This cast sits before the
        /// try, so a cast failure is not converted to a COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] listData;
            if (!(Data is DBNull))
            {
                listData = (object[])Data;
            }
            else
            {
                listData = new object[] { "" };
            }           
            try
            {
                return com.AS_DataRequest(ProviderName, listData);
            }

            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, listData);
            }
            catch (TimeoutException ex)
            {
                // Timeouts are not retried here, unlike in AS_GetRecords.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                // Same pattern as above: a fault is passed on, a communication error reconnects
                // and repeats the call once, and the rest are wrapped.
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed by ref to the service, so whatever the service returns in it
                // reaches the COM caller.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }

            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row is forwarded unchanged. Only AS_GetRecords and AS_DataRequest reshape their
                // inputs.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }

            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ methods, a communication error here is converted with its message
        /// only, and no reconnect or retry happens.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        /// <summary>
        /// Aborts the previous channel, which a reconnect finds faulted, before replacing it.
        /// </summary>
        public void Set_Appserver(String host, String port)
        {
            // Stored before the channel is built so InicializaServer can reconnect to the same
            // endpoint later.
            g_host = host;
            g_port = port;
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // The new channel comes from the Channel property of a ServiceWrapper built for this
            // host and port.
            com = new ServiceWrapper<KactusBridge.ServiceReference.IAppServerService>(host, port).Channel; 
        }

        void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Returns the service's result code; InicializaServer treats 1 as a failed login.
        /// p_data_in is stored before the cast, so it is kept even if the call fails. The input
        /// must be an object[].
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] values = (object[])p_data_in;
                // The same local holds the input array and then receives the output array.
                int r = com.ProgramLogin(values, out  values, out  p_txtError);
                p_data_out = values;
                return r;
                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);

            }
            catch (CommunicationException ex)
            {
                // On communication or timeout failure, no exception reaches the caller: p_data_out
                // is a boxed 0, p_txtError holds the exception message, and the result is 0.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;            
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);

            }
        }

        /// <summary>
        /// DBNull input is sent as { "" }; anything else must be an object[]. Failures are
        /// converted to COMException and never retried.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] values;
            if (pDataIN is DBNull)
            {
                values = new object[] { "" };
            }
            else
            {
                values = (object[])pDataIN;
            }
            try
            {
                
                // values is reused to receive the service's output array, which is returned
                // through pDataOUT.
                int r = com.Generic(values, out  values);
                pDataOUT = values;
                return r;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// From here on, the type name and text in each message are separated by two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                // Returns the DateTime the service reports; no retry is attempted on any failure.
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // pStCodProg is forwarded unchanged; the method returns nothing, so success is
                // only the absence of an exception.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua,
            string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array pArrPrograma ends in the general
                // catch as an InvalidCastException wrapped in a COMException.
                object[] values = (object[])pArrPrograma;
                object[] values2;
                com.BuscarPathProgramaArreglo(values, pStParams, pStTipUsua, pStCodUsua, out values2);
                // The service's output array is returned to COM boxed as object.
                pDataOUT = values2;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // As in BuscarPathProgramaArreglo, a bad cast is wrapped by the final catch with
                // the type name InvalidCastException.
                object[] values = (object[])pDataIN;
                return com.GenerarRMT(values);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // pDataIN must be an object[]; the service call returns nothing back to the
                // caller.
                object[] values = (object[])pDataIN;
                com.AsignaEmpresa(values);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Retries once after reconnecting on communication errors; the cast is repeated there
        /// because the try block's locals are out of scope. A timeout is not retried, since the
        /// server may already have run the statement.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // The result code and pStError come straight from the service; pDataOUT receives
                // its output array.
                object[] values = (object[])pDataIN;
                object[] valuesOut;
                int resultado = com.EjecutarSQL(values, out valuesOut, out pStError);
                pDataOUT = valuesOut;
                return resultado;
            }

            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] values = (object[])pDataIN;
                object[] valuesOut;
                int resultado = com.EjecutarSQL(values, out valuesOut, out pStError);
                pDataOUT = valuesOut;
                return resultado;               
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

       /// <summary>
       /// Does nothing if Set_Appserver was never called. Otherwise a faulted channel is aborted,
       /// because Close on it would throw.
       /// </summary>
       public  void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted) // the channel will be in the Faulted state if an exception was thrown from the service
                {
                    ((IClientChannel)com).Abort();
                }
                else // since the connection to the service is still open call Close()
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
    }
}
