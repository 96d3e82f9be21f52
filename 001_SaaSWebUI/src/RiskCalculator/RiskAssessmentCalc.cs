/*
 * Plain data holders for a risk questionnaire, with no behaviour of their own. They hold questions
 * with their answer options, answer weights and a default flag, risk levels that each carry a
 * MinPoint and MaxPoint range, and question-to-answer id pairs. RCResponse bundles these lists
 * with a status, a message, a read-only flag, a risk sum, total score and level text, and a save
 * result.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.RiskCalculator
{
    public class RiskQuestion
    {
        public string QuestionText;
        public string RecId;
        public DateTime LastModDateTime;
        public List<RiskAnswers> Answers;
        public string ObjectType;
        public int Points;
    }

    public class RiskAnswers
    {
        public string AnswerText;
        public string RecId;
        public string Question_RecId;
        public DateTime LastModDateTime;
        public short Weights;
        public bool isDefault;
    }

    public class RCResponse
    {
        public bool status;
        public string message;
        public List<RiskQuestion> questions;
        public List<RiskLevel> RiskLevels;
        public List<QuestionAnswers> questionAnswers;
        public bool isReadOnly;
        public decimal riskSum;
        public string objectRiskLevel;
        public int riskTotalScore;
        public DataLayer.SaveAndActionResponse SaveResponse;
    }
    
    public class RiskLevel
    {
        public string RecId;
        public string RiskLevelText;
        public int MinPoint;
        public int MaxPoint;
        public DateTime LastModDateTime;
    }
    
    public class QuestionAnswers
    {
        public string RecId;
        public string QuestionRecId;
        public string AnswerRecId;
    }
}
