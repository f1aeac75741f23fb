using Common.Common.Extensions;
using Common.Common.Generics;
using System;

namespace Common.Common.Helpers
{
    /// <summary>
    /// 2024.08.16. 5개의 병렬된 DB에서 패스워드를 읽어와야하는 로직이 3개의 암복호화 프로그램에 있는 것을 참조
    /// </summary>
    public class RandomizeHelper : Singleton<RandomizeHelper>
    {
        /// <summary>
        ///   [2024.06.19][시드 값 문제를 해결하기 위해 입체적인 배속을 통해 값을 설정]
        ///   [2024.06.10][난수에서 시드 값의 문제를 받아와 디지털 위치를 정합니다.]
        /// </summary>
        /// <param name="digits"></param>
        /// <returns></returns>
        public string GenerateRandomDigit(int digits = 6)
        {
            var rd = new Random();

            // The upper bound is exclusive, so 6 digits give 0 to 999999, zero-padded by "D6"; for
            // more than 9 digits the int cast overflows.
            int rand_num = rd.Next(0, (int)System.Math.Pow(10, digits));
            return rand_num.ToString(string.Format("D{0}", digits));
        }

        /// <summary>
        ///   [2024.06.10][임시 파일의 난수 문자열이 필요한 이유를 정리합니다.]
        ///   [2024.06.10][문자마다 다른 문자를 사용하는 코드라고 봅니다.]
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="useDynamicLength"></param>
        /// <returns></returns>
        public string GenerateRandomTextASSCII(int min = 6, int max = 8, bool useDynamicLength = false)
        {
            if (useDynamicLength)
            {
                var rd = new Random();
                // Output comes from an uppercase hex GUID of 32 characters, so a length above 32
                // cannot be reached; with dynamic length the result is min to max-1 characters
                // long.
                return Guid.NewGuid().ToString().Replace("-", "").ToUpper().Left(min + rd.Next(max - min));
            }

            return Guid.NewGuid().ToString().Replace("-", "").ToUpper().Left(min);
        }
    }
}
