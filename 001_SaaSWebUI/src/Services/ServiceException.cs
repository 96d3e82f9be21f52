using System;
using System.Web;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// プログラムの実行中何らかのエラーが発生したときに通知するための例外クラスです。
    /// </summary>
    public class ServiceException : Exception {
        /// <summary>
        /// 例外に付けるメッセージ
        /// </summary>
        private readonly string _message;

        /// <summary>
        /// エラーコード、またはシリアライズされた付加データ
        /// </summary>
        private readonly string _data;

        /// <summary>
        /// エラーコードの追加で ServiceException を初期化します。
        /// </summary>
        /// <param name="code">
        /// エラーコード
        /// </param>
        /// <param name="message">
        /// エラーメッセージ
        /// </param>
        public ServiceException(int code, string message) {
            _message = message;
            _data = code.ToString(); 
        }

        public ServiceException(string message, object data) {
            _message = message;
            _data = new ExtJs.JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// メッセージを取得します。
        /// </summary>
        public override string Message {
            get {
                return _message;
            }
        }

        /// <summary>
        /// エラーコード、またはシリアライズされた付加データを取得します。
        /// </summary>
        public override string StackTrace {
            get { 
                return _data;
            }
        }
    }
}
