/*
 * Rounds an integer to a multiple of 10 to the power place, with halves going away from zero:
 * Roundup(2345, 2) gives 2300, Roundup(2350, 2) gives 2400 and Roundup(-2350, 2) gives -2400; a
 * place of 0 or less returns the number unchanged.
 */
namespace DataProvider
{
    public static class Round
    {
        public static int Roundup(int number, int place)
        {

            int multi = 1;
            if (place <= 0)
                return number;
            for (; place > 0; place--)
                multi = multi * 10;

            int remainder = number % multi;

            if (System.Math.Abs(remainder) < multi / 2)
                return number - remainder;

            return number - remainder + System.Math.Sign(remainder) * multi; //a negative number rounds away from zero too

        }
    }
}
