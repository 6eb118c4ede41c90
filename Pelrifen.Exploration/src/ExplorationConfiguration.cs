using System;
using System.Globalization;

namespace Pelrifen.Exploration
{
    /// <summary>
    /// Defines a (immutable) exploration configuration.
    /// </summary>
    public class ExplorationConfiguration
    {
        /// <summary>
        /// Gets the sampling type.
        /// </summary>
        public ExplorationSamplingType SamplingType { get; }

        /// <summary>
        /// Gets the time semantics.
        /// </summary>
        public ExplorationTimeType TimeType { get; }

        /// <summary>
        /// Gets the integer type used as the default integer type.
        /// </summary>
        public Type DefaultIntegerType { get; }

        /// <summary>
        /// Gets whether to generate safe code.
        /// </summary>
        public bool GenerateSafeCode { get; }

        /// <summary>
        /// Gets whether to generate the text versions of the generated hash code methods.
        /// </summary>
        public bool GenerateHashImplementationStrings { get; }

        /// <summary>
        /// Initializes a new instance of <see cref="ExplorationConfiguration"/>.
        /// </summary>
        /// <param name="samplingType">The sampling type to use.</param>
        /// <param name="timeType">The time semantics to use.</param>
        /// <param name="defaultIntegerType">The default integer type; <see cref="int"/> if null.</param>
        /// <param name="generateSafeCode">
        /// Whether to generate safe code.
        /// </param>
        /// <param name="generateHashImplementationStrings">Whether to generate the text versions of the hash code methods.</param>
        public ExplorationConfiguration(ExplorationSamplingType samplingType, ExplorationTimeType timeType,
            Type defaultIntegerType = null, bool generateSafeCode = true, bool generateHashImplementationStrings = false)
        {
            this.SamplingType = samplingType;
            this.TimeType = timeType;
            this.DefaultIntegerType = defaultIntegerType ?? typeof(int);
            this.GenerateSafeCode = generateSafeCode;
            this.GenerateHashImplementationStrings = generateHashImplementationStrings;
        }

        public string ToRoundtripString()
        {
            string ret = ((byte)SamplingType).ToString(CultureInfo.InvariantCulture) +
                ((byte)TimeType).ToString(CultureInfo.InvariantCulture);

            if (typeof(long).Equals(DefaultIntegerType))
                ret += "l";
            else if (typeof(int).Equals(DefaultIntegerType))
                ret += "i";
            else if (typeof(short).Equals(DefaultIntegerType))
                ret += "s";
            else
                throw new NotImplementedException();

            ret += (GenerateSafeCode ? '1' : '0').ToString();
            ret += (GenerateHashImplementationStrings ? '1' : '0').ToString();

            return ret;
        }

        public static ExplorationConfiguration FromRoundtripString(string rts)
        {
            if (rts == null)
                throw new ArgumentNullException("rts");

            if (rts.Length != 5)
                throw new ArgumentException();

            if (!byte.TryParse(rts.Substring(0, 1), out byte samplingType))
                throw new ArgumentException();

            if (!byte.TryParse(rts.Substring(1, 1), out byte timeType))
                throw new ArgumentException();

            Type integerType;
            switch (rts[2])
            {
                case 'l':
                    integerType = typeof(long);
                    break;

                case 'i':
                    integerType = typeof(int);
                    break;

                case 's':
                    integerType = typeof(short);
                    break;

                default:
                    throw new ArgumentException();
            }

            bool safeCodeOnly = (rts[3] == '1');
            bool hashImplementationStrings = (rts[4] == '1');

            return new ExplorationConfiguration((ExplorationSamplingType)samplingType, (ExplorationTimeType)timeType,
                integerType, safeCodeOnly, hashImplementationStrings);
        }
    }
}
