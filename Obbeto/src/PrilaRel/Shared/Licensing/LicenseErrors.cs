/*
 * Turns a license-server refusal code into a Russian message for the user. Seven known codes get
 * fixed texts; any other code falls back to the server's own message when it has non-whitespace
 * text, and otherwise to a generic refusal naming the code.
 */
namespace PrilaRel.Shared.Licensing
{
    /// <summary>Тексты для пользователя по кодам отказа сервера лицензий.</summary>
    internal static class LicenseErrors
    {
        /// <summary>Известный код — свой текст; иначе сообщение сервера или общий текст с кодом.</summary>
        public static string Describe(string error, string message)
        {
            switch (error)
            {
                case "key_not_found":
                    return "Ключ не найден. Проверьте, что он введён без ошибок.";
                case "key_blocked":
                    return "Ключ заблокирован. Обратитесь в поддержку PrilaRel.";
                case "wrong_product":
                    return "Ключ выдан для другого продукта PrilaRel.";
                case "activation_limit":
                    return "Ключ уже активирован на допустимом числе компьютеров. Обратитесь в поддержку PrilaRel.";
                case "trial_used":
                    return "Пробный период на этом компьютере уже использован. Введите ключ лицензии.";
                case "trial_unavailable":
                    return "Пробный период сейчас не выдаётся. Введите ключ лицензии или обратитесь в поддержку PrilaRel.";
                case "bad_request":
                    return "Сервер лицензий не принял запрос. Обновите плагин или обратитесь в поддержку PrilaRel.";
            }
            // A known code wins even when the server sent a message; only unknown codes show the
            // server text as is.
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }
            // Example: error "x" with an empty message gives "Сервер лицензий отказал (код x)."; a
            // null or empty error gives the sentence ending in a plain period.
            return "Сервер лицензий отказал" + (string.IsNullOrEmpty(error) ? "." : " (код " + error + ").");
        }
    }
}
