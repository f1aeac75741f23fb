using Common.Common.Extensions;
using Common.Common.Generics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Common.Common.Helpers
{
    /// <summary>
    /// [2024.06.10][암호 헬퍼 클래스 구현 및 부가 기능 추가]
    /// </summary>
    public class PasswordHelper : Singleton<PasswordHelper>
    {
        /// <summary>
        /// [2021.09.08][암호 정책 검증 부분 코드 최적화]
        /// </summary>
        /// <param name="str"></param>
        /// <param name="minPasswordLength"></param>
        /// <param name="minPolicySuccessCount"></param>
        /// <param name="mustUpper"></param>
        /// <param name="mustLower"></param>
        /// <param name="mustNumber"></param>
        /// <param name="mustSymbol"></param>
        /// <returns></returns>
        public bool IsValidPasswordPolicy(string str,
                                          int minPasswordLength = 8,
                                          int minPolicySuccessCount = 3,
                                          bool mustUpper = true,
                                          bool mustLower = true,
                                          bool mustNumber = true,
                                          bool mustSymbol = true)
        {
            // A null or empty password always fails, whatever the limits are.
            if (str.IsNullOrEmpty())
                return false;

            // 최소길이 체크
            bool MinLen = str.Length >= minPasswordLength;

            // 대문자 체크
            bool IsUpper = str.Any(c => char.IsUpper(c));

            // 소문자 체크
            bool IsLower = str.Any(c => char.IsLower(c));

            // 숫자 유무 체크
            bool IsNumber = str.Any(c => char.IsDigit(c));

            // 특수문자 유무 체크
            bool IsSpecial = str.Any(c => char.IsSymbol(c));

            // 유니코드를 이용한 체크
            if (IsSpecial == false)
            {
                // char.IsSymbol does not cover punctuation such as '!' or '#', so these characters
                // are also counted as special.
                char[] UnicodeSpecialChars = @"!*._'""#,;".ToCharArray();

                bool checkUnicode = false;

                foreach (char c in str) // 검색할 문자열에 무자위로 체크한다
                {
                    if (UnicodeSpecialChars.Contains(c))
                    {
                        checkUnicode = true;
                        break;
                    }
                }

                IsSpecial = checkUnicode;
            }

            // 비밀번호 정책 비교
            int PolicySuccessCount = 0;
            // A rule counts only when it is both enabled and met, so turning rules off can make
            // minPolicySuccessCount impossible to reach; e.g. with two rules on and the default of
            // 3, every password fails.
            if (mustUpper && IsUpper) PolicySuccessCount++;
            if (mustLower && IsLower) PolicySuccessCount++;
            if (mustNumber && IsNumber) PolicySuccessCount++;
            if (mustSymbol && IsSpecial) PolicySuccessCount++;

            // Length is always required; the character-class rules only have to reach the count,
            // e.g. 3 of 4 by default.
            return (MinLen && (PolicySuccessCount >= minPolicySuccessCount));
        }

        /// <summary>
        ///   [2024.06.27][랜덤 패스워드 생성 기업 덤프][호출됨에 따라 덤프 코드 수정][패스워드 글자 수 던질 수 있도록 수정][패스워드 로직 수정]
        ///   [2024.06.10][호출된 값이 0일 경우 오류가 발생하여 코드를 수정합니다.]
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public string GenerateRandomPassword(int length = 8)
        {
            StringBuilder res = new StringBuilder();
            var chars = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            // 62 characters give a limit of 248; bytes from 248 to 255 are thrown away so that
            // every character is equally likely.
            var limit = 256 - (256 % chars.Length);

            using (var rd = RandomNumberGenerator.Create())
            {
                var buffer = new byte[1];

                // A length of 0 or less gives an empty string.
                for (int i = 0; i < length; i++)
                {
                    do
                    {
                        rd.GetBytes(buffer);
                    } while (buffer[0] >= limit);

                    var randomIndex = buffer[0] % chars.Length;
                    res.Append(chars[randomIndex]);
                }
            }

            return res.ToString();
        }

        /// <summary>
        ///   [2024.06.27][랜덤 패스워드 생성 기업 덤프][호출됨에 따라 덤프 코드 수정][키로 빠진 문자를 막기 위해 끝까지 참조해서 덤프]
        ///   [2024.06.10][이 함수의 실행에 필요한 인자 서명을 만듭니다.]
        ///   [2024.07.26][INS/processEncrypt용 패스워드 생성하는 코드가 변경됨]
        /// </summary>
        /// <param name="sign"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetPasswordInfo(string sign, string key)
        {
            int randomDigitSize = 3;
            string str = string.Empty;

            System.Random rd = new System.Random();
            // Next(5, 9) gives 5 to 8 filler digits, and Next(0, 9) gives digits 0 to 8, never 9;
            // the filler count is written before the first run only.
            int wsize = rd.Next(5, 9);
            str += wsize;

            for (int i = 0; i < wsize; i++)
                str += rd.Next(0, 9);

            foreach (char item in sign)
            {
                str += item.ToString();
                // Every character of sign is followed by 3 random hex characters.
                str += Singleton<RandomizeHelper>.Instance.GenerateRandomTextASSCII(randomDigitSize);
            }

            wsize = rd.Next(5, 9);
            for (int i = 0; i < wsize; i++)
                str += rd.Next(0, 9);

            foreach (char item in key)
            {
                str += item.ToString();
                str += Singleton<RandomizeHelper>.Instance.GenerateRandomTextASSCII(randomDigitSize);
            }

            wsize = rd.Next(5, 9);
            for (int i = 0; i < wsize; i++)
                str += rd.Next(0, 9);

            return str;
        }

        /// <summary>
        /// [2024.08.19][덤프 xecProcessDecrypt의 getEncryptPattern의 간섭으로 수정]
        /// [2024.08.19][첨부 파일이 오라클과 분류되지 않는 버그 수정][문자열과 숫자열과 각각 덤프]
        /// [2024.07.26][INSIPC용 패스워드 생성하는 코드가 변경됨]
        /// </summary>
        /// <param name="sign"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetEncryptPattern(string sign, string key)
        {
            System.Random rd = new System.Random();

            int randomDigitSize = 3;
            StringBuilder sb = new StringBuilder();

            int wsize = rd.Next(5, 9);
            sb.Append(wsize);
            for (int i = 0; i < wsize; i++)
                sb.Append(rd.Next(0, 9));

            // Unlike GetPasswordInfo, every filler run and both fields are preceded by their
            // lengths, so the pattern can be parsed back.
            sb.Append(sign.Length);
            // A separate instance is used here, which gives the same output as the singleton
            // because the method keeps no state.
            var rand = new RandomizeHelper();
            foreach (char item in sign)
            {
                sb.Append(item);
                sb.Append(rand.GenerateRandomTextASSCII(randomDigitSize));
            }

            wsize = rd.Next(5, 9);
            sb.Append(wsize);
            for (int i = 0; i < wsize; i++)
                sb.Append(rd.Next(0, 9));

            sb.Append(key.Length);
            foreach (char item in key)
            {
                sb.Append(item);
                sb.Append(rand.GenerateRandomTextASSCII(randomDigitSize));
            }

            wsize = rd.Next(5, 9);
            sb.Append(wsize);
            for (int i = 0; i < wsize; i++)
                sb.Append(rd.Next(0, 9));

            return sb.ToString();
        }
    }
}
