/*
 * Produces a 49-slot score vector for the next special code from a small feed-forward network with
 * 8 inputs, 16 hidden nodes and 49 outputs. TrainAsync turns sorted history into windows of five
 * consecutive draws, each labelled with the next draw's code as a one-hot target. It trains for
 * 100 epochs on a background thread and only then sets IsReady; until that happens, Predict
 * returns all zeros. Training and prediction share ExtractFeaturesContext, so both see the same
 * eight features. The singleton holds one network, so each training run keeps adjusting the same
 * weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;
using Newtonsoft.Json;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 神经网络推荐服务 (Level-5 Recommendation Engine Core)
    /// 功能：基于历史开奖数据序位特征，训练并预测下一期的号码分布
    /// </summary>
    public class DeepLearningService
    {
        private static readonly System.Lazy<DeepLearningService> _lazy = 
            new System.Lazy<DeepLearningService>(() => new DeepLearningService());

        public static DeepLearningService Instance => _lazy.Value;

        // 简单的多层感知机 (Multi-Layer Perceptron) 标量计数器版本
        // 输入层：8 个节点 (历史序列特征)
        // 隐藏层：16 个节点
        // 输出层：49 个节点 (对应 1-49 号概率)
        private SimpleNeuralNetwork? _model;
        /// <summary>
        /// Becomes true only after a training run finishes without an exception; nothing shown sets
        /// it back to false.
        /// </summary>
        public bool IsReady { get; private set; } = false;
        /// <summary>
        /// Sum of squared output errors from the final epoch, averaged per sample.
        /// </summary>
        public double LastLoss { get; private set; }
        public string ModelStatus { get; private set; } = "Untrained";

        private DeepLearningService()
        {
            // The sizes must match the eight features from ExtractFeaturesContext and the 49
            // possible codes.
            _model = new SimpleNeuralNetwork(8, 16, 49);
        }

        /// <summary>
        /// 核心预测接口
        /// </summary>
        public double[] Predict(List<CP_ChartAnalysis.Business.Models.RoadmapIssue> historyContext)
        {
            // Null input gives a zero vector. The conversion copies only IssueNumber and
            // SpecialCode, which is all the feature code reads.
            if (historyContext == null) return new double[49];
            var converted = historyContext.Select(r => new CP_ChartAnalysis.Data.Models.LotteryIssue 
            { 
                IssueNumber = r.IssueNumber, 
                SpecialCode = r.SpecialCode.ToString() 
            }).ToList();
            return Predict(converted);
        }

        /// <summary>
        /// 核心预测接口
        /// </summary>
        public double[] Predict(List<CP_ChartAnalysis.Data.Models.LotteryIssue> historyContext)
        {
            // An untrained model or fewer than five draws gives 49 zeros, the same shape as a real
            // prediction.
            if (!IsReady || historyContext.Count < 5) return new double[49];

            // 1. 特征提取器 (Feature Extractor)
            // 将历史期数转化为数值向量
            float[] input = ExtractFeatures(historyContext);

            // 2. 神经网络前向传播 (Feed Forward)
            var output = _model!.FeedForward(input);
            
            // Each slot is an independent sigmoid value in (0, 1); the slots are not normalized to
            // sum to 1.
            return output; // 49维概率向量
        }

        /// <summary>
        /// 实时训练入口 (模拟在线学习)
        /// </summary>
        /// <param name="allHistory">完整的历史数据集</param>
        public async Task TrainAsync(List<CP_ChartAnalysis.Data.Models.LotteryIssue> allHistory)
        {
            // Fewer than 50 draws returns at once, leaving ModelStatus and the model as they were.
            if (allHistory == null || allHistory.Count < 50) return;
            
            // 为了速度，我们取最近200期进行微批量训练
            var trainingSet = allHistory.Take(200).ToList(); 
            
            ModelStatus = "Training...";
            
            // The epochs run on a thread-pool thread; ModelStatus reads "Training..." until this
            // work ends.
            await Task.Run(() =>
            {
                try
                {
                    // 构建训练样本 (Sliding Window)
                    // Input: [Index T-5...T-1] -> Target: [Index T]
                    
                    var features = new List<(float[] In, float[] Out)>();
                    int windowSize = 5;
                    
                    // Ordering uses the IssueNumber text, so windows run old to new only when the
                    // numbers share one fixed-width format.
                    var sorted = trainingSet.OrderBy(x => x.IssueNumber).ToList();
                    
                    // Each sample uses draws i to i+4 as input and draw i+5 as target; 200 draws
                    // give 195 samples.
                    for (int i = 0; i < sorted.Count - windowSize; i++)
                    {
                        var context = sorted.GetRange(i, windowSize);
                        var featureVec = ExtractFeaturesContext(context);
                        
                        // Target: Next Real Value
                        int nextVal = int.Parse(sorted[i + windowSize].SpecialCode);
                        float[] targetVec = new float[49];
                        // A code outside 1–49 leaves an all-zero target, which still trains every
                        // output toward 0.
                        if (nextVal >= 1 && nextVal <= 49) targetVec[nextVal - 1] = 1.0f;
                        
                        features.Add((featureVec, targetVec));
                    }
                    
                    // 训练轮次 (Epochs)
                    int epochs = 100; 
                    // 由于简易 MLP 的性能限制，这里只做浅层训练

                    double totalError = 0;
                    for(int e=0; e<epochs; e++)
                    {
                        // The total is reset every epoch, so only the last epoch's error survives
                        // into LastLoss.
                        totalError = 0;
                        foreach(var sample in features)
                        {
                            // Weights change after every sample, not once per epoch, visiting
                            // samples in the same order each epoch.
                            totalError += _model!.Train(sample.In, sample.Out);
                        }
                    }
                    
                    // With at least 50 draws there are at least 45 samples, so the division never
                    // uses zero.
                    LastLoss = totalError / features.Count;
                    IsReady = true;
                    ModelStatus = $"Trained (Loss: {LastLoss:F4})";
                }
                catch (Exception ex)
                {
                    // The error text replaces the status, and IsReady keeps whatever value it had
                    // before.
                    ModelStatus = "Error: " + ex.Message;
                }
            });
        }

        // --- Feature Engineering ---
        private float[] ExtractFeatures(List<CP_ChartAnalysis.Data.Models.LotteryIssue> historyContext)
        {
            // Take last 5 (for prediction window)
            var window = historyContext.Take(5).Reverse().ToList();
            // Takes the first five entries in list order and reverses them, so a newest-first list
            // becomes oldest-first like the training windows.
            return ExtractFeaturesContext(window);
        }

        /// <summary>
        /// Needs at least five entries; only indexes 0 to 4 are read.
        /// </summary>
        private float[] ExtractFeaturesContext(List<CP_ChartAnalysis.Data.Models.LotteryIssue> chronologicalContext)
        {
            // Input Vector Size: 5 nums + 1 mean + 1 diff + 1 bias = 8 nodes
            float[] input = new float[8];
            
            for(int i=0; i<5; i++)
            {
                int v;
                // A code that fails to parse leaves its slot at 0.
                if (int.TryParse(chronologicalContext[i].SpecialCode, out v))
                {
                    // Example: codes 10, 20, 30, 40, 49 give about 0.204, 0.408, 0.612, 0.816 and
                    // 1.0.
                    input[i] = v / 49.0f; // Normalize 0..1
                }
            }
            
            // Statistical Features
            float mean = input.Take(5).Average();
            // For that example the mean is about 0.608.
            input[5] = mean; 
            // Last minus first of the five; for the example this is about 0.796.
            input[6] = (input[4] - input[0]); // Trend (T-1 - T-5)
            // A constant input of 1 gives each hidden node a learned offset on top of its own
            // bias.
            input[7] = 1.0f; // Bias
            
            return input;
        }
        
        // --- Inner Class: Simple Neural Net ---
        private class SimpleNeuralNetwork
        {
            private int _inputSize, _hiddenSize, _outputSize;
            private float[,] _weightsIH; // Input -> Hidden
            private float[,] _weightsHO; // Hidden -> Output
            private float[] _hiddenBiases;
            private float[] _outputBiases;
            
            // Learning Rate
            private float _learningRate = 0.05f;

            public SimpleNeuralNetwork(int inputSize, int hiddenSize, int outputSize)
            {
                _inputSize = inputSize;
                _hiddenSize = hiddenSize;
                _outputSize = outputSize;
                
                // Weights are stored as [from, to]; both bias arrays start at zero.
                _weightsIH = new float[inputSize, hiddenSize];
                _weightsHO = new float[hiddenSize, outputSize];
                _hiddenBiases = new float[hiddenSize];
                _outputBiases = new float[outputSize];
                
                InitializeWeights();
            }

            private void InitializeWeights()
            {
                // The fixed seed gives identical starting weights every time a network is built.
                Random rnd = new Random(12345);
                // Xavier Initialization
                float limit1 = (float)Math.Sqrt(2.0 / (_inputSize + _hiddenSize));
                // For 8 inputs and 16 hidden nodes the limit is sqrt(2/24), about 0.289, so
                // weights fall in [-0.289, 0.289).
                for(int i=0; i<_inputSize; i++)
                    for(int h=0; h<_hiddenSize; h++)
                        _weightsIH[i, h] = ((float)rnd.NextDouble() - 0.5f) * 2 * limit1;

                // For 16 hidden nodes and 49 outputs the limit is sqrt(2/65), about 0.175.
                float limit2 = (float)Math.Sqrt(2.0 / (_hiddenSize + _outputSize));
                for(int h=0; h<_hiddenSize; h++)
                    for(int o=0; o<_outputSize; o++)
                        _weightsHO[h, o] = ((float)rnd.NextDouble() - 0.5f) * 2 * limit2;
            }

            /// <summary>
            /// The input array must hold at least _inputSize values; extra values are ignored.
            /// </summary>
            public double[] FeedForward(float[] inputs)
            {
                // Hidden Layer
                float[] hidden = new float[_hiddenSize];
                for(int h=0; h<_hiddenSize; h++)
                {
                    float sum = 0;
                    for(int i=0; i<_inputSize; i++) sum += inputs[i] * _weightsIH[i, h];
                    sum += _hiddenBiases[h];
                    hidden[h] = Sigmoid(sum);
                }

                // Output Layer
                double[] outputs = new double[_outputSize];
                for(int o=0; o<_outputSize; o++)
                {
                    float sum = 0;
                    for(int h=0; h<_hiddenSize; h++) sum += hidden[h] * _weightsHO[h, o];
                    sum += _outputBiases[o];
                    outputs[o] = Sigmoid(sum);
                }
                
                return outputs;
            }

            // Basic Back-Propagation
            public double Train(float[] inputs, float[] targets)
            {
                // 1. Feed Forward
                float[] hidden = new float[_hiddenSize];
                // Repeats the FeedForward pass but keeps the hidden activations, which the weight
                // updates below need.
                for(int h=0; h<_hiddenSize; h++)
                {
                    float sum = 0;
                    for(int i=0; i<_inputSize; i++) sum += inputs[i] * _weightsIH[i, h];
                    sum += _hiddenBiases[h];
                    hidden[h] = Sigmoid(sum);
                }

                float[] realOutputs = new float[_outputSize];
                for(int o=0; o<_outputSize; o++)
                {
                    float sum = 0;
                    for(int h=0; h<_hiddenSize; h++) sum += hidden[h] * _weightsHO[h, o];
                    sum += _outputBiases[o];
                    realOutputs[o] = Sigmoid(sum);
                }

                // 2. Backpropagation Logic
                
                // Output Layer Gradients: (Target - Output) * Output * (1 - Output)
                float[] outputGradients = new float[_outputSize];
                double totalSquareError = 0;
                
                for(int o=0; o<_outputSize; o++)
                {
                    float error = targets[o] - realOutputs[o];
                    // Error times the sigmoid slope; output 0.5 against target 1 gives 0.5 × 0.25
                    // = 0.125.
                    outputGradients[o] = error * realOutputs[o] * (1f - realOutputs[o]);
                    // The returned error is measured before any weight in this call changes.
                    totalSquareError += error * error;
                    
                    // Update Weights Hidden->Output
                    for(int h=0; h<_hiddenSize; h++)
                    {
                       // Hidden-to-output weights change in place while the loop runs, one output
                       // column at a time.
                       _weightsHO[h, o] += _learningRate * outputGradients[o] * hidden[h];
                    }
                    _outputBiases[o] += _learningRate * outputGradients[o];
                }

                // Hidden Layer Gradients: Sum(Output_Gradients * Weights) * Hidden * (1 - Hidden)
                for(int h=0; h<_hiddenSize; h++)
                {
                    float sumGradient = 0;
                    for(int o=0; o<_outputSize; o++)
                    {
                        // This sum reads _weightsHO after the updates above in the same call.
                        sumGradient += outputGradients[o] * _weightsHO[h, o];
                    }
                    
                    float hiddenGradient = sumGradient * hidden[h] * (1f - hidden[h]);

                    // Update Weights Input->Hidden
                    for(int i=0; i<_inputSize; i++)
                    {
                        _weightsIH[i, h] += _learningRate * hiddenGradient * inputs[i];
                    }
                    _hiddenBiases[h] += _learningRate * hiddenGradient;
                }
                
                return totalSquareError;
            }

            /// <summary>
            /// Maps any input into (0, 1); Sigmoid(0) is 0.5.
            /// </summary>
            private float Sigmoid(float x) => 1.0f / (1.0f + (float)Math.Exp(-x));
        }
    }
}
