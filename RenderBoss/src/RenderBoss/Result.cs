/*
 * A general return value: a success flag, an optional reason, string data, a number that defaults
 * to -1, and any other object.
 */
namespace RenderBoss {
    class Result {
        public bool result;
        public string[] data;
        public int num = -1;
        public object other = null;
        public string reason = "";

        public Result(bool result) {
            this.result = result;
            // The one-argument form sets reason to null, overriding the "" initializer.
            this.reason = null;
        }

        public Result(bool result, string reason) {
            this.result = result;
            this.reason = reason;
        }

        public Result(bool result, string reason, string[] data) {
            this.result = result;
            this.reason = reason;
            this.data = data;
        }
    }
}
