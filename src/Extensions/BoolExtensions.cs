namespace Elnevel
{
    public static class BoolExtensions
    {
        /// <summary>
        /// 1 for true, 0 for false.
        /// </summary>
        public static int ToInt(this bool value)
        {
            return value ? 1 : 0;
        }
    }
}
