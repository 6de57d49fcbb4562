/*
 * Holds shared text and numeric constants: a provider name, a certificate store name, user-facing
 * messages for the outcomes of a signature check, and error codes 101 to 107, each paired with a
 * description.
 */
namespace Welridex
{
    struct Constants
    {
        public static string CP_GR3410_2001_PROV_MY = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider";
        /// <summary>
        /// MY is the name the Windows certificate APIs use for the current user's personal store.
        /// </summary>
        public static string CERT_STORE_NAME_MY = "MY";

        /// <summary>
        /// Five outcome messages: no signature found, unknown format, valid, valid with an
        /// untrusted certificate, and invalid.
        /// </summary>
        public static string SIGN_EMPTY_MSG = "Данные цифровой подписи не найдены или отсутствуют.";
        public static string SIGN_UNKNOWN_MSG = "Невозможно проверить. Неверный формат подписи и/или документа.";
        public static string SIGN_VALID_MSG = "Подпись достоверна.";
        public static string SIGN_VALID_CERT_INVALID_MSG = "Подпись достоверна. \nНе удалось проверить доверие к сертификату.";
        public static string SIGN_INVALID_MSG = "Подпись недостоверна.";

        /// <summary>
        /// Each numeric code is followed by its matching description, and the codes run
        /// consecutively from 101.
        /// </summary>
        public static ushort WRONG_EMPTY_PARAM_ERR = 101;
        public static string WRONG_EMPTY_PARAM_DESCR = "Пустой или неверный входной параметр";
        public static ushort CANT_READ_FILE_ERR = 102;
        public static string CANT_READ_FILE_DESCR = "Невозможно прочитать файл";
        public static ushort LOAD_XML_ERR = 103;
        public static string LOAD_XML_DESCR = "Ошибка загрузки файла XML";
        public static ushort DOC_UNKNOWN_FORMAT_ERR = 104;
        public static string DOC_UNKNOWN_FORMAT_DESCR = "Неизвестный или неверный формат документа";
        public static ushort CHECK_SIGN_VALID_ERR = 105;
        public static string CHECK_SIGN_VALID_DESCR = "Ошибка проверки подписи";
        public static ushort SAVE_DOC_CONTENTS_ERR = 106;
        public static string SAVE_DOC_CONTENTS_DESCR = "Ошибка выгрузки текста документа";
        public static ushort SELECT_CERTIFICATE_ERR = 107;
        public static string SELECT_CERTIFICATE_DESCR = "Ошибка при выборе сертификата";
    }
}
