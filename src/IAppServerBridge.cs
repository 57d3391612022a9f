/*
 * Declares the COM-visible interface for the bridge's own operations; AppServerBridge implements
 * each one by forwarding to the service method of the same name.
 */
using System;
using System.Runtime.InteropServices;

namespace KactusBridge
{
    [Guid("9E359DD4-9A88-4A83-AB4B-BD9B2A455E63")]
    [ComVisible(true)]
    public interface IAppServerBridge
    {
        /// <summary>
        /// Must be called first, as it builds the channel every other member uses.
        /// </summary>
        void Set_Appserver(String host, String port);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua,
            string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
