/*
 * Chooses actions from a grid map and a trained network. MapInit precomputes, for each cell, the
 * wall distances in eight directions and the offset to the nearest goal, and OracleInit loads the
 * network parameters into flat arrays. OracleTransition fills a 15-value feature vector from the
 * caller's values and those tables, runs a 15-64-64-9 NeuralNetwork and returns the index of the
 * largest output. Both init methods must therefore run before it. OracleDelay and OracleRegion
 * draw from one shared Random.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation;

internal class Oracle
{
    public static float[] fc1_weights = new float[64 * 15];
    public static float[] fc2_weights = new float[64 * 64];
    public static float[] fc3_weights = new float[9 * 64];

    public static float[] fc1_bias = new float[64];
    public static float[] fc2_bias = new float[64];
    public static float[] fc3_bias = new float[9];

    public static List<int>[,] GoalDist;
    public static List<int>[,] WallDist;

    public static float[] weights;
    public static float[] bias;

    private static Random rng = new Random();

    public static void MapInit(string mapLocation) {
        // The first line of the map file is skipped; each remaining line is one grid row, where
        // 'g' marks a goal and 'x' a wall.
        var map = File.ReadAllLines(mapLocation).Skip(1).ToArray().Select(item => item.ToCharArray()).ToArray();

        var GoalIndizes = new List<int[]>();

        for (var i = 0; i < map.Length; i++)
        {
            for (var j = 0; j < map[i].Length; j++)
            {
                if (map[i][j] == 'g')
                {
                    GoalIndizes.Add(new int[] { i, j });
                }
            }
        }

        int dist_x = 0, dist_y = 0, dist_a = 0, mindist_x = 0, mindist_y = 0, mindist_a = 0;
        GoalDist = new List<int>[map.Length, map[0].Length];

        for (var i = 0; i < map.Length; i++)
        {
            for (var j = 0; j < map[i].Length; j++)
            {
                // Starting above any reachable distance lets the first goal win. With no goals, a
                // cell keeps (rows+1, cols+1, their sum), and on ties the earliest goal in
                // row-major order is kept.
                mindist_x = map[0].Length + 1;
                mindist_y = map.Length + 1;
                mindist_a = mindist_x + mindist_y;
                foreach (var g in GoalIndizes)
                {
                    dist_x = g[1] - j;
                    dist_y = g[0] - i;
                    dist_a = Math.Abs(dist_x) + Math.Abs(dist_y);
                    if (dist_a < mindist_a)
                    {
                        mindist_x = dist_x;
                        mindist_y = dist_y;
                        mindist_a = dist_a;
                    }
                }
                // Stored as row offset, column offset and Manhattan distance, so a goal two rows
                // up and three columns right gives [-2, 3, 5].
                GoalDist[i, j] = new List<int> {mindist_y, mindist_x, mindist_a};
            }
        }

        WallDist = new List<int>[map.Length, map[0].Length];

        var dx = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };
        var dy = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };

        for (var i = 0; i < map.Length; i++)
        {
            for (var j = 0; j < map[i].Length; j++)
            {
                WallDist[i, j] = new List<int>();
                for (var k = 0; k < 8; k++)
                {
                    // The column step comes from dy and the row step from dx, so k runs up-left,
                    // left, down-left, up, down, up-right, right, down-right.
                    int curr_x = dy[k];
                    int curr_y = dx[k];
                    int s = 1;
                    // Counts steps until the cell leaves the grid or is a wall, so an adjacent
                    // wall or map edge gives 1.
                    while (true)
                    {
                        int dest_x = j + s * curr_x;
                        int dest_y = i + s * curr_y;
                        if (0 > dest_x || dest_x >= map[i].Length || 0 > dest_y || dest_y >= map.Length || map[dest_y][dest_x] == 'x')
                        {
                            WallDist[i, j].Add(s);
                            break;
                        }
                        s += 1;
                    }

                }
            }
        }
    }

    public static void OracleInit(string NNLocation)
    {
        // Each file holds one value per line, parsed with en-US format so the decimal separator is
        // a dot.
        var fc1 = File.ReadAllLines(NNLocation + "//fc1.weight");
        var fc2 = File.ReadAllLines(NNLocation + "//fc2.weight");
        var fc3 = File.ReadAllLines(NNLocation + "//fc3.weight");
        var cultureInfo = new CultureInfo("en-US");
        fc1_weights = Array.ConvertAll(fc1, item => { return float.Parse(item, cultureInfo); });
        fc2_weights = Array.ConvertAll(fc2, item => { return float.Parse(item, cultureInfo); });
        fc3_weights = Array.ConvertAll(fc3, item => { return float.Parse(item, cultureInfo); });


        // The three layers are concatenated in the order fc1, fc2, fc3, which is the layout
        // NeuralNetwork slices back apart.
        weights = new float[fc1_weights.Length + fc2_weights.Length + fc3_weights.Length];
        fc1_weights.CopyTo(weights, 0);
        fc2_weights.CopyTo(weights, fc1_weights.Length);
        fc3_weights.CopyTo(weights, fc1_weights.Length + fc2_weights.Length);

        var fc1_retr_bias = File.ReadAllLines(NNLocation + "//fc1.bias");
        var fc2_retr_bias = File.ReadAllLines(NNLocation + "//fc2.bias");
        var fc3_retr_bias = File.ReadAllLines(NNLocation + "//fc3.bias");

        fc1_bias = Array.ConvertAll(fc1_retr_bias, item => { return float.Parse(item, cultureInfo); });
        fc2_bias = Array.ConvertAll(fc2_retr_bias, item => { return float.Parse(item, cultureInfo); });
        fc3_bias = Array.ConvertAll(fc3_retr_bias, item => { return float.Parse(item, cultureInfo); });
        
        bias = new float[fc1_bias.Length + fc2_bias.Length + fc3_bias.Length];
        fc1_bias.CopyTo(bias, 0);
        fc2_bias.CopyTo(bias, fc1_bias.Length);
        fc3_bias.CopyTo(bias, fc1_bias.Length + fc2_bias.Length);
    }

    public static int OracleTransition(object[] vars) {
        var floatVars = new float[15];
        // Values in vars fill the leading slots of the 15-entry vector; slot 0 is read as the row
        // and slot 1 as the column, both truncated to ints.
        for (var i = 0; i < vars.Length; i++){
            floatVars[i] = Convert.ToSingle(vars[i]);
        }

        var Current_X = (int)floatVars[1];
        var Current_Y = (int)floatVars[0];

        // Slots 4 to 11 are overwritten with the eight wall distances, and slots 12 to 14 with the
        // goal row offset, column offset and distance.
        var dist_walls_start_index = 4;
        foreach (int wall in WallDist[Current_Y, Current_X])
        {
            floatVars[dist_walls_start_index] = wall;
            dist_walls_start_index += 1;
        }

        var dist_goal_start_index = 12;
        foreach (int goal in GoalDist[Current_Y, Current_X])
        {
            floatVars[dist_goal_start_index] = goal;
            dist_goal_start_index += 1;
        }
        

        // load input, extract features and feed them into network
        var nn = new NeuralNetwork(3, new int[] { 15, 64, 64, 9 }, ref weights, ref bias);
        // The network is rebuilt from the flat arrays on each call, and the chosen action is the
        // position of the largest of its nine outputs.
        var x = nn.Forward(floatVars);
        var max = x.Max();
        return x.IndexOf(max);
    }

    public static int OracleDelay(Dictionary<string, object> vars, string[] acts, int delayCount)
    {
        // Picks a delay uniformly from 0 to delayCount - 1; Random.Next(0) returns 0.
        return rng.Next(delayCount);
    }

    public static void OracleRegion(Dictionary<string, object> vars, string[] acts, ref DifferenceBoundMatrix selectedGuard, int[] clockOrder)
    {
        selectedGuard.SelectRegionFast2(rng, clockOrder);
    }
}
