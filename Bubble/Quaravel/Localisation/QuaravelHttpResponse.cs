/*
 * Holds the result of one HTTP request: status code, response text, an error flag and an exception
 * message. All four are set in the constructor, and only the text cannot be changed afterwards.
 */
namespace Quaravel.Localisation
{
    public class QuaravelHttpResponse
    {
        private int _httpStatus;
        private string _exceptionMessage;
        private bool _hasError;
        private string _text;

        public QuaravelHttpResponse(int pHttpStatus, string pText, bool pHasError, string pExceptionMessage)
        {
            _httpStatus = pHttpStatus;
            _text = pText;
            _hasError = pHasError;
            _exceptionMessage = pExceptionMessage;

            // Runs only after all four fields are assigned, so it sees the final constructor
            // values.
            this.EvaluateLocalisationException();
        }

        public int HttpStatusCode
        {
            get
            {
                return _httpStatus;
            }
            set
            {
                _httpStatus = value;
            }
        }

        public string ExceptionMessage
        {
            get
            {
                return _exceptionMessage;
            }
            set
            {
                _exceptionMessage = value;
            }
        }

        public bool HasError
        {
            get
            {
                return _hasError;
            }
            set
            {
                _hasError = value;
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }
        }
    }
}
