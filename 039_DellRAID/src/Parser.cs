/*
 * Pulls data rows out of omreport semicolon-separated text. Rows between a header starting with
 * "ID;" and the next row without a semicolon are split into columns. The header and everything
 * outside such a block are skipped, and a later header opens a new block.
 */
using System;
using System.Collections.Generic;

namespace DellRAID
{
    public class Parser
    {
        public static IEnumerable<string[]> GetNextDataLine(string[] data)
        {
            bool foundData = false;

            foreach (string row in data)
            {
                if (row.StartsWith("ID;"))
                {
                    foundData = true;
                    continue;
                }

                if (!foundData)
                    continue;

                if (!row.Contains(";"))
                {
                    // this is the end of the rows which has data.
                    foundData = false;
                    continue;
                }
                
                yield return row.Split(';');
            }
        }
    }
}
